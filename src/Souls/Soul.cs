/*
 * An abstract ScriptableObject base for soul config assets; it declares no members.
 */
using Code.Infrastructure.Generators;
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Souls
{
    [Config("Configs/Soul")]
    public abstract class Soul : ScriptableObject
    {
    }
}
