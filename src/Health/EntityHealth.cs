/*
 * Keeps an entity's current and maximum health, 100 of 100 unless set in the Inspector or through
 * Health; damage lowers the current value, and the entity counts as dead at zero.
 */
using System;
using Code.OfficeGame.BattleMode.HitBoxes;
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Health
{
    [Serializable]
    public struct HealthData
    {
        public int CurrentHealth;
        public int MaxHealth;
    }

    public class EntityHealth : MonoBehaviour
    {
        [SerializeField] private HealthData health = new() { CurrentHealth = 100, MaxHealth = 100 };

        public HealthData Health
        {
            get => health;
            set => health = value;
        }

        public bool IsDead => health.CurrentHealth <= 0;

        public void GetDamage(int damage, HitBoxPartType part)
        {
            // Clamps at zero: an entity with 30 health taking 50 damage ends at 0, not -20.
            health.CurrentHealth = Mathf.Max(0, health.CurrentHealth - damage);
        }
    }
}
