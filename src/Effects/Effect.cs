using System;
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Effects
{
    /// <summary>
    /// Changes a hit's damage: scaled first, then the flat amount added, never below zero.
    /// </summary>
    [Serializable]
    public abstract class Effect
    {
        public float Multiplier = 1f;
        public int Flat;

        public void Apply(ref int damage)
        {
            damage = Mathf.Max(0, Mathf.RoundToInt(damage * Multiplier) + Flat);
        }
    }

    /// <summary>
    /// Applied to the hits that its owner lands.
    /// </summary>
    [Serializable]
    public class AttackEffect : Effect
    {
    }

    /// <summary>
    /// Applied to the hits that its owner takes.
    /// </summary>
    [Serializable]
    public class DefenseEffect : Effect
    {
    }
}
