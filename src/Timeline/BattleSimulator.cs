using System.Collections.Generic;
using Code.Game.Entities;
using Code.OfficeGame.BattleMode.Actions;
using Code.OfficeGame.BattleMode.Effects;
using Code.OfficeGame.BattleMode.HitBoxes;
using KinematicCharacterController;
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Timeline
{
    /// <summary>
    /// Runs the battle at a fixed 60 ticks per second and records one snapshot per tick into a
    /// track. After baking, the world is put back to the start frame.
    /// </summary>
    public sealed class BattleSimulator : IBattleSimulationContext
    {
        public const int TicksPerSecond = 60;

        public const float FixedTickDelta = 0.0166666675f;

        /// <summary>
        /// Caps one bake at 360 ticks, which is 6 seconds at 60 ticks per second, even if actions
        /// never finish.
        /// </summary>
        public const int MaxBakeFramesPerStep = 360;

        private static readonly int VelocityForwardHash = Animator.StringToHash("VelocityForward");

        private static readonly int VelocityRightHash = Animator.StringToHash("VelocityRight");

        private readonly Dictionary<BattleActionType, BattleAction> _actions;

        private EntityProperties[] _entities;

        private Transform[][] _entityBones;

        private Dictionary<EntityId, int> _idToSlot;

        private EntityActionSlotSnapshot[] _workingSlots;

        public float TickDelta => 0.0166666675f;

        public int CurrentSimFrame { get; private set; }

        public bool IsBaking { get; private set; }

        private readonly List<EntityAttackedData> _pendingAttacks = new List<EntityAttackedData>(8);

        private readonly List<TimelineEvent> _frameEvents = new List<TimelineEvent>(8);

        private readonly List<FrameHitboxVisual> _frameHitboxes = new List<FrameHitboxVisual>(8);

        public BattleSimulator(Dictionary<BattleActionType, BattleAction> actions)
        {
            _actions = actions;
        }

        /// <summary>
        /// Slot index is the entity's position in this array. Snapshots, the ready mask bits and
        /// events all use that index, so the order must stay the same between bakes.
        /// </summary>
        public void BindEntities(EntityProperties[] entities)
        {
            _entities = entities;
            _entityBones = new Transform[entities.Length][];
            _idToSlot = new Dictionary<EntityId, int>(entities.Length);
            _workingSlots = new EntityActionSlotSnapshot[entities.Length];
            for (int i = 0; i < entities.Length; i++)
            {
                // A duplicate id overwrites the earlier slot in the lookup.
                _idToSlot[entities[i].GetEntityId()] = i;
                _entityBones[i] = CollectSkeletonTransforms(entities[i]);
            }
        }

        private static Transform[] CollectSkeletonTransforms(EntityProperties properties)
        {
            if (properties.animator == null)
            {
                return System.Array.Empty<Transform>();
            }
            HashSet<Transform> hashSet = new HashSet<Transform>();
            List<Transform> list = new List<Transform>(64);
            // Collects the animator's whole hierarchy, inactive transforms included. The set keeps
            // the first-seen order while dropping repeats.
            Transform[] componentsInChildren = properties.animator.transform.GetComponentsInChildren<Transform>(includeInactive: true);
            for (int i = 0; i < componentsInChildren.Length; i++)
            {
                if (hashSet.Add(componentsInChildren[i]))
                {
                    list.Add(componentsInChildren[i]);
                }
            }
            return list.ToArray();
        }

        public int GetSlotIndex(EntityId entityId)
        {
            return (_idToSlot != null && _idToSlot.TryGetValue(entityId, out var value)) ? value : (-1);
        }

        /// <summary>
        /// Queues a hit for resolution after physics in the current tick. Unknown attacker or
        /// defender ids are dropped, and an equal pending entry is not added twice.
        /// </summary>
        public void SubmitAttack(EntityId attackerId, EntityId defenderId, HitBoxPartType hitPart, Vector3 hitWorldPosition, EntityAttackedData attackedData)
        {
            int slotIndex = GetSlotIndex(attackerId);
            int slotIndex2 = GetSlotIndex(defenderId);
            if (slotIndex >= 0 && slotIndex2 >= 0)
            {
                attackedData.AttackerId = attackerId;
                attackedData.DefenderId = defenderId;
                attackedData.HitBoxPartType = hitPart;
                attackedData.HitWorldPosition = hitWorldPosition;
                attackedData.Attacker = _entities[slotIndex];
                attackedData.Defender = _entities[slotIndex2];
                for (int i = 0; i < _pendingAttacks.Count; i++)
                {
                    if (_pendingAttacks[i].Equals(attackedData))
                    {
                        return;
                    }
                }
                _pendingAttacks.Add(attackedData);
            }
        }

        public void RecordHitboxVisual(BoxCollider box, Color color)
        {
            if (!(box == null))
            {
                Transform transform = box.transform;
                Vector3 pos = transform.TransformPoint(box.center);
                Vector3 s = Vector3.Scale(box.size, transform.lossyScale);
                _frameHitboxes.Add(new FrameHitboxVisual
                {
                    Matrix = Matrix4x4.TRS(pos, transform.rotation, s),
                    Color = color
                });
            }
        }

        public BattleFrameSnapshot CaptureCurrentFrame(int frame, int interruptionStage, EntityActionSlotSnapshot[] slots, ulong readySlotsMask, TimelineEvent[] events, FrameHitboxVisual[] hitboxVisuals)
        {
            EntityFrameSnapshot[] array = new EntityFrameSnapshot[_entities.Length];
            for (int i = 0; i < _entities.Length; i++)
            {
                array[i] = new EntityFrameSnapshot
                {
                    EntityId = _entities[i].GetEntityId(),
                    PhysicsAndVisuals = EntitySnapshot.GetSnapshot(_entities[i], _entityBones[i]),
                    ActionSlot = slots[i].Clone()
                };
            }
            return new BattleFrameSnapshot
            {
                Frame = frame,
                InterruptionStage = interruptionStage,
                Entities = array,
                ReadySlotsMask = readySlotsMask,
                Events = events,
                HitboxVisuals = hitboxVisuals
            };
        }

        public void ApplyVisualFrameToWorld(BattleFrameSnapshot snapshot)
        {
            for (int i = 0; i < _entities.Length; i++)
            {
                EntitySnapshot.ApplyVisualOnly(_entities[i], _entityBones[i], in snapshot.Entities[i].PhysicsAndVisuals);
            }
            // Pushes the transform changes to physics now, so later queries see the restored
            // poses.
            Physics.SyncTransforms();
        }

        public void RestoreSimulationToWorld(BattleFrameSnapshot snapshot)
        {
            for (int i = 0; i < _entities.Length; i++)
            {
                EntitySnapshot.RestoreForSimulation(_entities[i], _entityBones[i], in snapshot.Entities[i].PhysicsAndVisuals);
            }
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Throws away frames after startFrame and resimulates from that frame's state.
        /// overrideSlot, if given, replaces that entity's action with a copy of overrideAction.
        /// </summary>
        public void BakeFrom(BattleTimelineTrack track, int startFrame, bool recordGhosts, int overrideSlot = -1, EntityActionSlotSnapshot? overrideAction = null)
        {
            IsBaking = true;
            try
            {
                // Truncate first, so AppendFrame below continues directly from startFrame.
                track.TruncateAfter(startFrame);
                BattleFrameSnapshot frame = track.GetFrame(startFrame);
                RestoreSimulationToWorld(frame);
                for (int i = 0; i < _entities.Length; i++)
                {
                    // Cloned so that ticking the working copies cannot change the action data
                    // stored in the track's frames.
                    _workingSlots[i] = ((i == overrideSlot && overrideAction.HasValue) ? overrideAction.Value.Clone() : frame.Entities[i].ActionSlot.Clone());
                }
                for (int j = 0; j < _entities.Length; j++)
                {
                    _entities[j].EntityPreviewVisuals?.ClearAllGhosts();
                }
                if (recordGhosts)
                {
                    for (int k = 0; k < _entities.Length; k++)
                    {
                        _entities[k].EntityPreviewVisuals?.BakeGhostAtStage(0, startFrame, isCompletingActor: false);
                    }
                }
                int currentStage = 0;
                int num = 0;
                // Stops when no living entity has an unfinished action, or at the 360-frame cap.
                while (HasAnyActiveAction() && num < 360)
                {
                    num++;
                    CurrentSimFrame = startFrame + num;
                    BattleFrameSnapshot snapshot = StepSingleFrame(CurrentSimFrame, ref currentStage, recordGhosts);
                    track.AppendFrame(snapshot);
                }
            }
            finally
            {
                IsBaking = false;
                // Runs even if stepping throws, so the live world always goes back to the start
                // frame and is not left at the last baked tick.
                RestoreSimulationToWorld(track.GetFrame(startFrame));
            }
        }

        /// <summary>
        /// Only living entities count, and a None action or null data counts as idle.
        /// </summary>
        private bool HasAnyActiveAction()
        {
            for (int i = 0; i < _entities.Length; i++)
            {
                if (!_entities[i].EntityHealth.IsDead)
                {
                    EntityActionSlotSnapshot entityActionSlotSnapshot = _workingSlots[i];
                    if (entityActionSlotSnapshot.ActionType != BattleActionType.None && entityActionSlotSnapshot.ActionData != null && !entityActionSlotSnapshot.ActionData.Finished)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Order within a tick: action Tick, character motors, animators and root motion, physics,
        /// post-physics hooks, hit resolution, then finishing completed actions. Hits resolve after
        /// physics so this tick's hitboxes have been registered.
        /// </summary>
        private BattleFrameSnapshot StepSingleFrame(int frame, ref int currentStage, bool recordGhosts)
        {
            _pendingAttacks.Clear();
            _frameEvents.Clear();
            _frameHitboxes.Clear();
            for (int i = 0; i < _entities.Length; i++)
            {
                EntityProperties entityProperties = _entities[i];
                if (entityProperties.EntityHealth.IsDead)
                {
                    continue;
                }
                EntityActionSlotSnapshot entityActionSlotSnapshot = _workingSlots[i];
                if (entityActionSlotSnapshot.ActionType != BattleActionType.None)
                {
                    _actions[entityActionSlotSnapshot.ActionType].Tick(0.0166666675f, entityProperties, entityActionSlotSnapshot.DecisionResult, entityActionSlotSnapshot.ActionData);
                }
            }
            KinematicCharacterSystem.Simulate(0.0166666675f, KinematicCharacterSystem.CharacterMotors, KinematicCharacterSystem.PhysicsMovers);
            for (int j = 0; j < _entities.Length; j++)
            {
                EntityProperties entityProperties2 = _entities[j];
                UpdateAnimatorLocomotionParams(entityProperties2);
                if (entityProperties2.animator == null)
                {
                    continue;
                }
                // Animators are stepped by hand at the fixed delta so baked poses do not depend on
                // the frame rate.
                entityProperties2.animator.Update(0.0166666675f);
                if (entityProperties2.animator.applyRootMotion)
                {
                    entityProperties2.SyncRootMotionToMotor(true);
                }
            }
            Physics.Simulate(0.0166666675f);
            Physics.SyncTransforms();
            for (int k = 0; k < _entities.Length; k++)
            {
                EntityProperties entityProperties3 = _entities[k];
                if (entityProperties3.EntityHealth.IsDead)
                {
                    continue;
                }
                EntityActionSlotSnapshot entityActionSlotSnapshot2 = _workingSlots[k];
                if (entityActionSlotSnapshot2.ActionType != BattleActionType.None)
                {
                    _actions[entityActionSlotSnapshot2.ActionType].PostPhysicsTick(entityProperties3, entityActionSlotSnapshot2.DecisionResult, entityActionSlotSnapshot2.ActionData);
                }
            }
            ResolvePendingAttacks(frame, currentStage);
            ulong num = 0uL;
            for (int l = 0; l < _entities.Length; l++)
            {
                EntityProperties entityProperties4 = _entities[l];
                if (entityProperties4.EntityHealth.IsDead)
                {
                    continue;
                }
                EntityActionSlotSnapshot entityActionSlotSnapshot3 = _workingSlots[l];
                if (entityActionSlotSnapshot3.ActionType != BattleActionType.None && entityActionSlotSnapshot3.ActionData.Finished)
                {
                    BattleActionType actionType = entityActionSlotSnapshot3.ActionType;
                    _actions[actionType].Finish(entityProperties4, entityActionSlotSnapshot3.ActionData, entityActionSlotSnapshot3.DecisionResult);
                    _workingSlots[l] = EntityActionSlotSnapshot.CreateNone(frame, actionType);
                    // One bit per slot, so an entity index of 64 or more would shift past the
                    // 64-bit mask.
                    num |= 1uL << l;
                }
            }
            if (num != 0L)
            {
                // The stage rises once per tick in which any action finished, however many
                // finished together.
                currentStage++;
                for (int m = 0; m < _entities.Length; m++)
                {
                    bool flag = (num & (1uL << m)) != 0;
                    if (flag)
                    {
                        _frameEvents.Add(new TimelineEvent(frame, m, _entities[m].GetEntityId(), TimelineEventType.ActionCompleted, currentStage, _entities[m].KinematicCharacterMotor.TransientPosition));
                    }
                    // Ghosts are recorded only for stages 1 to 4. Every entity gets one, and the
                    // flag marks which of them finished on this tick.
                    if (recordGhosts && currentStage < 5)
                    {
                        _entities[m].EntityPreviewVisuals?.BakeGhostAtStage(currentStage, frame, flag);
                    }
                }
            }
            // Empty lists share the empty array instead of allocating one per frame.
            return CaptureCurrentFrame(frame, currentStage, _workingSlots, num, (_frameEvents.Count > 0) ? _frameEvents.ToArray() : System.Array.Empty<TimelineEvent>(), (_frameHitboxes.Count > 0) ? _frameHitboxes.ToArray() : System.Array.Empty<FrameHitboxVisual>());
        }

        private static void UpdateAnimatorLocomotionParams(EntityProperties entity)
        {
            if (!(entity.animator == null) && !(entity.KinematicCharacterMotor == null))
            {
                Vector3 velocity = entity.KinematicCharacterMotor.Velocity;
                Transform transform = entity.KinematicCharacterMotor.Transform;
                entity.animator.SetFloat(VelocityForwardHash, Vector3.Dot(velocity, transform.forward));
                entity.animator.SetFloat(VelocityRightHash, Vector3.Dot(velocity, transform.right));
            }
        }

        private void ResolvePendingAttacks(int frame, int currentStage)
        {
            if (_pendingAttacks.Count == 0)
            {
                return;
            }
            for (int i = 0; i < _pendingAttacks.Count; i++)
            {
                EntityAttackedData entityAttackedData = _pendingAttacks[i];
                int slotIndex = GetSlotIndex(entityAttackedData.DefenderId);
                if (slotIndex < 0)
                {
                    continue;
                }
                EntityProperties attacker = entityAttackedData.Attacker;
                EntityProperties entityProperties = entityAttackedData.Defender;
                if (entityProperties.EntityHealth.IsDead)
                {
                    continue;
                }
                int damage = entityAttackedData.Damage;
                // Attacker effects are applied before defender effects, in list order, so their
                // order changes the final damage.
                foreach (Effect effect in attacker.Effects)
                {
                    if (effect is AttackEffect attackEffect)
                    {
                        attackEffect.Apply(ref damage);
                    }
                }
                foreach (Effect effect2 in entityProperties.Effects)
                {
                    if (effect2 is DefenseEffect defenseEffect)
                    {
                        defenseEffect.Apply(ref damage);
                    }
                }
                entityProperties.EntityHealth.GetDamage(damage, entityAttackedData.HitBoxPartType);
                _frameEvents.Add(new TimelineEvent(frame, slotIndex, entityAttackedData.DefenderId, TimelineEventType.HitLanded, currentStage, entityAttackedData.HitWorldPosition, entityAttackedData.HitBoxPartType, damage));
                EntityActionSlotSnapshot entityActionSlotSnapshot = _workingSlots[slotIndex];
                if (entityActionSlotSnapshot.ActionType != BattleActionType.None)
                {
                    // Any hit ends the defender's current action, whether or not the hit kills.
                    _actions[entityActionSlotSnapshot.ActionType].Finish(entityProperties, entityActionSlotSnapshot.ActionData, entityActionSlotSnapshot.DecisionResult);
                }
                if (entityProperties.EntityHealth.IsDead)
                {
                    _workingSlots[slotIndex] = EntityActionSlotSnapshot.CreateNone(frame, entityActionSlotSnapshot.LastCompletedActionType);
                    _frameEvents.Add(new TimelineEvent(frame, slotIndex, entityAttackedData.DefenderId, TimelineEventType.EntityDied, currentStage, entityProperties.KinematicCharacterMotor.TransientPosition));
                }
                else
                {
                    // A defender that survives is put into the attack's forced action, such as a
                    // stagger, starting this frame.
                    _workingSlots[slotIndex] = new EntityActionSlotSnapshot
                    {
                        ActionType = entityAttackedData.ForcedDecisionResult.ActionType,
                        DecisionResult = entityAttackedData.ForcedDecisionResult,
                        ActionData = entityAttackedData.ForcedActionData,
                        LastCompletedActionType = entityActionSlotSnapshot.LastCompletedActionType,
                        ActionStartFrame = frame,
                        EstimatedEndFrame = frame + entityAttackedData.ForcedActionData.TotalFrames
                    };
                    _frameEvents.Add(new TimelineEvent(frame, slotIndex, entityAttackedData.DefenderId, TimelineEventType.Staggered, currentStage, entityProperties.KinematicCharacterMotor.TransientPosition));
                }
            }
            _pendingAttacks.Clear();
        }
    }
}
