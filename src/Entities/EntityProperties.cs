using System.Collections.Generic;
using Code.Game.Gameplay.Player;
using Code.Game.OfficeGame.Entities;
using Code.Infrastructure.Utils;
using Code.OfficeGame.BattleMode.Actions;
using Code.OfficeGame.BattleMode.Effects;
using Code.OfficeGame.BattleMode.Health;
using Code.OfficeGame.BattleMode.Timeline;
using KinematicCharacterController;
using UnityEngine;

namespace Code.OfficeGame.BattleMode
{
    /// <summary>
    /// Identifies an entity for the whole battle; slots, events and attacks refer to it.
    /// </summary>
    public readonly record struct EntityId(int Value);

    /// <summary>
    /// One entity in one baked frame: its physical and visual state and its action slot.
    /// </summary>
    public struct EntityFrameSnapshot
    {
        public EntityId EntityId;
        public Code.Game.Entities.EntitySnapshot PhysicsAndVisuals;
        public EntityActionSlotSnapshot ActionSlot;
    }

    /// <summary>
    /// The battle-facing parts of one character, set up in the scene.
    /// </summary>
    public class EntityProperties : MonoBehaviour
    {
        private static int _lastEntityId;

        public Animator animator;
        public EntityPreviewVisuals EntityPreviewVisuals;
        public EntityHealth EntityHealth;
        public KinematicCharacterMotor KinematicCharacterMotor;
        public MovementController MovementController;
        public List<Effect> Effects = new();
        public TeamData TeamData = new();
        public List<BattleActionType> battleActionTypes = new();

        private EntityId _entityId;

        private void Awake()
        {
            _entityId = new EntityId(++_lastEntityId);
        }

        public EntityId GetEntityId() => _entityId;

        /// <summary>
        /// Moves the motor to where root motion has taken the animator's body, then puts the body
        /// back on the motor; the rotation is taken too when asked.
        /// </summary>
        public void SyncRootMotionToMotor(bool includeRotation = false)
        {
            var body = animator.transform;
            KinematicCharacterMotor.SetPosition(body.position);
            if (includeRotation) KinematicCharacterMotor.SetRotation(body.rotation);
            animator.ResetAnimatorPosition();
        }
    }
}

namespace Code.Game.OfficeGame.Entities
{
    /// <summary>
    /// Good is the player's side and ChaoticEvil the enemies'; Neutral takes no part in deciding.
    /// </summary>
    public enum EntityTeam
    {
        Good,
        ChaoticEvil,
        Neutral
    }

    [System.Serializable]
    public class TeamData
    {
        public EntityTeam Team;
        public Code.OfficeGame.BattleMode.Actions.AI.EnemyDeciderTypes DeciderType;
    }
}
