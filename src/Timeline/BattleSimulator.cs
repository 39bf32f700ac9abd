/*
 * Runs a fixed-step simulation of the bound battle entities and records it frame by frame into a
 * timeline track. BindEntities must run first: it gives each entity a slot index, and the entity,
 * bone and working-slot arrays all use that index. BakeFrom restores a stored frame, copies its
 * action slots into the working set, and steps frames until no living entity has an unfinished
 * action or the frame cap is hit, appending one snapshot per step. Attacks submitted during a step
 * are queued and resolved after physics, and the world is put back to the start frame when baking
 * ends, even on an exception.
 */
using System.Collections.Generic;
using Code.Game.Entities;
using Code.OfficeGame.BattleMode.Actions;
using Code.OfficeGame.BattleMode.Effects;
using Code.OfficeGame.BattleMode.HitBoxes;
using KinematicCharacterController;
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Timeline
{
    public sealed class BattleSimulator : IBattleSimulationContext
    {
        public const int TicksPerSecond = 60;

        /// <summary>
        /// The float nearest 1/60, so every step moves actions, motors, animators and physics by
        /// the same delta that TicksPerSecond implies.
        /// </summary>
        public const float FixedTickDelta = 0.0166666675f;

        /// <summary>
        /// Cap on frames produced by one BakeFrom call; at 60 ticks per second, 360 frames is six
        /// simulated seconds, so an action that never reports Finished still ends the bake.
        /// </summary>
        public const int MaxBakeFramesPerStep = 360;

        /// <summary>
        /// Hashed once so the per-tick SetFloat calls avoid a string lookup.
        /// </summary>
        private static readonly int VelocityForwardHash = Animator.StringToHash("VelocityForward");

        private static readonly int VelocityRightHash = Animator.StringToHash("VelocityRight");

        /// <summary>
        /// Behaviours keyed by action type; every non-None type that reaches a working slot needs
        /// an entry, because the indexer throws on a missing key.
        /// </summary>
        private readonly Dictionary<BattleActionType, BattleAction> _actions;

        private EntityProperties[] _entities;

        /// <summary>
        /// Per slot, the skeleton transforms in a fixed order, used to capture and restore poses.
        /// </summary>
        private Transform[][] _entityBones;

        /// <summary>
        /// Entity id to slot index; if two entities share an id, the later one overwrites the
        /// earlier and only it can be found by id.
        /// </summary>
        private Dictionary<EntityId, int> _idToSlot;

        /// <summary>
        /// Mutable action state per slot during a bake; seeded from a track frame and cloned into
        /// every snapshot, so stored frames never share it.
        /// </summary>
        private EntityActionSlotSnapshot[] _workingSlots;

        public float TickDelta => FixedTickDelta;

        /// <summary>
        /// The frame being stepped during a bake; it keeps its last value afterwards.
        /// </summary>
        public int CurrentSimFrame { get; private set; }

        /// <summary>
        /// True only inside BakeFrom; the finally block resets it even if stepping throws.
        /// </summary>
        public bool IsBaking { get; private set; }

        /// <summary>
        /// Attacks submitted during the current step; cleared when a step starts and again after
        /// resolution.
        /// </summary>
        private readonly List<EntityAttackedData> _pendingAttacks = new List<EntityAttackedData>(8);

        private readonly List<TimelineEvent> _frameEvents = new List<TimelineEvent>(8);

        private readonly List<FrameHitboxVisual> _frameHitboxes = new List<FrameHitboxVisual>(8);

        public BattleSimulator(Dictionary<BattleActionType, BattleAction> actions)
        {
            _actions = actions;
        }

        /// <summary>
        /// Replaces all per-slot arrays, so slot i everywhere means entities[i]; every snapshot's
        /// Entities array depends on this order staying the same between binding and restoring.
        /// </summary>
        public void BindEntities(EntityProperties[] entities)
        {
            _entities = entities;
            _entityBones = new Transform[entities.Length][];
            _idToSlot = new Dictionary<EntityId, int>(entities.Length);
            _workingSlots = new EntityActionSlotSnapshot[entities.Length];
            for (int i = 0; i < entities.Length; i++)
            {
                _idToSlot[entities[i].GetEntityId()] = i;
                _entityBones[i] = CollectSkeletonTransforms(entities[i]);
            }
        }

        /// <summary>
        /// Collects the animator's transform and all its descendants, including inactive ones, in
        /// hierarchy order; the HashSet drops repeats. An entity without an animator gets an empty
        /// array, so its pose is neither captured nor restored.
        /// </summary>
        private static Transform[] CollectSkeletonTransforms(EntityProperties properties)
        {
            if (properties.animator == null)
            {
                return System.Array.Empty<Transform>();
            }
            HashSet<Transform> seen = new HashSet<Transform>();
            List<Transform> bones = new List<Transform>(64);
            Transform[] hierarchy = properties.animator.transform.GetComponentsInChildren<Transform>(includeInactive: true);
            for (int i = 0; i < hierarchy.Length; i++)
            {
                if (seen.Add(hierarchy[i]))
                {
                    bones.Add(hierarchy[i]);
                }
            }
            return bones.ToArray();
        }

        public int GetSlotIndex(EntityId entityId)
        {
            // Returns -1 before binding or for an unknown id; callers treat any negative value as
            // "skip".
            return (_idToSlot != null && _idToSlot.TryGetValue(entityId, out var value)) ? value : (-1);
        }

        /// <summary>
        /// Fills the routing fields, then queues the attack for resolution at the end of this step.
        /// It is dropped silently if either side is unbound, or if an entry that
        /// EntityAttackedData.Equals matches is already queued, so a hit reported twice in one
        /// frame is applied once.
        /// </summary>
        public void SubmitAttack(EntityId attackerId, EntityId defenderId, HitBoxPartType hitPart, Vector3 hitWorldPosition, EntityAttackedData attackedData)
        {
            int attackerSlot = GetSlotIndex(attackerId);
            int defenderSlot = GetSlotIndex(defenderId);
            if (attackerSlot >= 0 && defenderSlot >= 0)
            {
                attackedData.AttackerId = attackerId;
                attackedData.DefenderId = defenderId;
                attackedData.HitBoxPartType = hitPart;
                attackedData.HitWorldPosition = hitWorldPosition;
                attackedData.Attacker = _entities[attackerSlot];
                attackedData.Defender = _entities[defenderSlot];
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

        /// <summary>
        /// Stores the box as a world-space TRS matrix: centre transformed to world, size scaled by
        /// lossyScale. For example, size (1,2,1) under lossyScale (2,1,1) gives a drawn scale of
        /// (2,2,1). Only the current step's boxes are kept.
        /// </summary>
        public void RecordHitboxVisual(BoxCollider box, Color color)
        {
            if (box != null)
            {
                Transform transform = box.transform;
                Vector3 pos = transform.TransformPoint(box.center);
                Vector3 scale = Vector3.Scale(box.size, transform.lossyScale);
                _frameHitboxes.Add(new FrameHitboxVisual
                {
                    Matrix = Matrix4x4.TRS(pos, transform.rotation, scale),
                    Color = color
                });
            }
        }

        /// <summary>
        /// slots needs at least one entry per entity. Each action slot is cloned, so later changes
        /// to the working slots do not alter the captured frame.
        /// </summary>
        public BattleFrameSnapshot CaptureCurrentFrame(int frame, int interruptionStage, EntityActionSlotSnapshot[] slots, ulong readySlotsMask, TimelineEvent[] events, FrameHitboxVisual[] hitboxVisuals)
        {
            EntityFrameSnapshot[] entities = new EntityFrameSnapshot[_entities.Length];
            for (int i = 0; i < _entities.Length; i++)
            {
                entities[i] = new EntityFrameSnapshot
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
                Entities = entities,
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
            // Pushes moved transforms into physics right away, so colliders match the restored
            // pose before any query or simulation.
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
        /// Throws away frames after startFrame, then simulates forward from the stored startFrame
        /// state. overrideSlot with overrideAction gives one entity a different starting action
        /// (cloned) instead of the stored one. Example: with startFrame 100 and the only active
        /// action finishing at simulated frame 130, frames 101 to 130 are appended; at most frames
        /// 101 to 460 can be produced.
        /// </summary>
        public void BakeFrom(BattleTimelineTrack track, int startFrame, bool recordGhosts, int overrideSlot = -1, EntityActionSlotSnapshot? overrideAction = null)
        {
            IsBaking = true;
            try
            {
                track.TruncateAfter(startFrame);
                BattleFrameSnapshot frame = track.GetFrame(startFrame);
                RestoreSimulationToWorld(frame);
                for (int i = 0; i < _entities.Length; i++)
                {
                    _workingSlots[i] = ((i == overrideSlot && overrideAction.HasValue) ? overrideAction.Value.Clone() : frame.Entities[i].ActionSlot.Clone());
                }
                for (int i = 0; i < _entities.Length; i++)
                {
                    // Ghosts from earlier bakes are cleared even when recordGhosts is false.
                    _entities[i].EntityPreviewVisuals?.ClearAllGhosts();
                }
                if (recordGhosts)
                {
                    for (int i = 0; i < _entities.Length; i++)
                    {
                        _entities[i].EntityPreviewVisuals?.BakeGhostAtStage(0, startFrame, isCompletingActor: false);
                    }
                }
                int currentStage = 0;
                int bakedFrames = 0;
                // Checked before each step, so a step that finishes the last action is still
                // recorded before the loop ends.
                while (HasAnyActiveAction() && bakedFrames < MaxBakeFramesPerStep)
                {
                    bakedFrames++;
                    CurrentSimFrame = startFrame + bakedFrames;
                    BattleFrameSnapshot snapshot = StepSingleFrame(CurrentSimFrame, ref currentStage, recordGhosts);
                    track.AppendFrame(snapshot);
                }
            }
            finally
            {
                IsBaking = false;
                // Puts the scene back at the start frame rather than leaving it at the last
                // simulated frame.
                RestoreSimulationToWorld(track.GetFrame(startFrame));
            }
        }

        /// <summary>
        /// A slot is active when its entity is alive, its type is not None, and its data exists and
        /// is not Finished.
        /// </summary>
        private bool HasAnyActiveAction()
        {
            for (int i = 0; i < _entities.Length; i++)
            {
                if (!_entities[i].EntityHealth.IsDead)
                {
                    EntityActionSlotSnapshot slot = _workingSlots[i];
                    if (slot.ActionType != BattleActionType.None && slot.ActionData != null && !slot.ActionData.Finished)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The order is fixed: action Tick, character motors, animators and root motion, physics,
        /// PostPhysicsTick, attack resolution, then completion handling. Each stage reads what the
        /// earlier ones produced this frame.
        /// </summary>
        private BattleFrameSnapshot StepSingleFrame(int frame, ref int currentStage, bool recordGhosts)
        {
            _pendingAttacks.Clear();
            _frameEvents.Clear();
            _frameHitboxes.Clear();
            for (int i = 0; i < _entities.Length; i++)
            {
                EntityProperties entity = _entities[i];
                if (entity.EntityHealth.IsDead)
                {
                    continue;
                }
                EntityActionSlotSnapshot slot = _workingSlots[i];
                if (slot.ActionType != BattleActionType.None)
                {
                    _actions[slot.ActionType].Tick(FixedTickDelta, entity, slot.DecisionResult, slot.ActionData);
                }
            }
            // Motors move only after every action has set this frame's inputs.
            KinematicCharacterSystem.Simulate(FixedTickDelta, KinematicCharacterSystem.CharacterMotors, KinematicCharacterSystem.PhysicsMovers);
            for (int i = 0; i < _entities.Length; i++)
            {
                EntityProperties entity = _entities[i];
                // Runs for dead entities too, unlike the action loops, so their animators keep
                // advancing.
                UpdateAnimatorLocomotionParams(entity);
                if (entity.animator == null)
                {
                    continue;
                }
                // Animators are stepped by hand with the fixed delta, so the baked pose does not
                // depend on the real frame time.
                entity.animator.Update(FixedTickDelta);
                if (entity.animator.applyRootMotion)
                {
                    // Root motion from this update is copied into the motor.
                    entity.SyncRootMotionToMotor(true);
                }
            }
            // Physics runs after animation, so colliders on bones are at this frame's pose when
            // PostPhysicsTick runs.
            Physics.Simulate(FixedTickDelta);
            Physics.SyncTransforms();
            for (int i = 0; i < _entities.Length; i++)
            {
                EntityProperties entity = _entities[i];
                if (entity.EntityHealth.IsDead)
                {
                    continue;
                }
                EntityActionSlotSnapshot slot = _workingSlots[i];
                if (slot.ActionType != BattleActionType.None)
                {
                    _actions[slot.ActionType].PostPhysicsTick(entity, slot.DecisionResult, slot.ActionData);
                }
            }
            // Resolution may replace a defender's slot with a forced action; the completion loop
            // below then looks at that new action.
            ResolvePendingAttacks(frame, currentStage);
            // Bit i marks slot i as finished this frame; a ulong holds this for 64 slots.
            ulong finishedMask = 0uL;
            for (int i = 0; i < _entities.Length; i++)
            {
                EntityProperties entity = _entities[i];
                if (entity.EntityHealth.IsDead)
                {
                    continue;
                }
                EntityActionSlotSnapshot slot = _workingSlots[i];
                if (slot.ActionType != BattleActionType.None && slot.ActionData.Finished)
                {
                    BattleActionType actionType = slot.ActionType;
                    _actions[actionType].Finish(entity, slot.ActionData, slot.DecisionResult);
                    // The slot becomes empty and is stamped with this frame and the action type
                    // that just finished.
                    _workingSlots[i] = EntityActionSlotSnapshot.CreateNone(frame, actionType);
                    finishedMask |= 1uL << i;
                }
            }
            // Any completion advances the stage once, however many actions finished together.
            // Example: two entities finishing at frame 130 move the stage from 0 to 1, and both
            // ActionCompleted events carry stage 1. Ghosts are baked for every entity at the new
            // stage, with isCompletingActor true only for those that finished.
            if (finishedMask != 0uL)
            {
                currentStage++;
                for (int i = 0; i < _entities.Length; i++)
                {
                    bool finished = (finishedMask & (1uL << i)) != 0;
                    if (finished)
                    {
                        _frameEvents.Add(new TimelineEvent(frame, i, _entities[i].GetEntityId(), TimelineEventType.ActionCompleted, currentStage, _entities[i].KinematicCharacterMotor.TransientPosition));
                    }
                    if (recordGhosts && currentStage < EntityPreviewVisuals.MaxGhostStages)
                    {
                        _entities[i].EntityPreviewVisuals?.BakeGhostAtStage(currentStage, frame, finished);
                    }
                }
            }
            // The reused lists are copied to arrays because they are cleared next step; a shared
            // empty array is used when nothing happened.
            return CaptureCurrentFrame(frame, currentStage, _workingSlots, finishedMask, (_frameEvents.Count > 0) ? _frameEvents.ToArray() : System.Array.Empty<TimelineEvent>(), (_frameHitboxes.Count > 0) ? _frameHitboxes.ToArray() : System.Array.Empty<FrameHitboxVisual>());
        }

        /// <summary>
        /// Projects motor velocity onto the motor's forward and right axes. For example, velocity
        /// (0,0,3) while facing +Z gives forward 3 and right 0.
        /// </summary>
        private static void UpdateAnimatorLocomotionParams(EntityProperties entity)
        {
            if (entity.animator != null && entity.KinematicCharacterMotor != null)
            {
                Vector3 velocity = entity.KinematicCharacterMotor.Velocity;
                Transform transform = entity.KinematicCharacterMotor.Transform;
                entity.animator.SetFloat(VelocityForwardHash, Vector3.Dot(velocity, transform.forward));
                entity.animator.SetFloat(VelocityRightHash, Vector3.Dot(velocity, transform.right));
            }
        }

        /// <summary>
        /// Attacks run in submission order. Damage passes through the attacker's AttackEffects,
        /// then the defender's DefenseEffects, each changing it by ref. The final value is applied
        /// and logged. The defender's current action is finished on every hit; a living defender is
        /// then forced into the attack's action, and a dead one gets an empty slot and an
        /// EntityDied event.
        /// </summary>
        private void ResolvePendingAttacks(int frame, int currentStage)
        {
            if (_pendingAttacks.Count == 0)
            {
                return;
            }
            for (int i = 0; i < _pendingAttacks.Count; i++)
            {
                EntityAttackedData attack = _pendingAttacks[i];
                int defenderSlot = GetSlotIndex(attack.DefenderId);
                if (defenderSlot < 0)
                {
                    continue;
                }
                EntityProperties attacker = attack.Attacker;
                EntityProperties defender = attack.Defender;
                // A defender killed by an earlier attack in this same frame ignores the later
                // ones.
                if (defender.EntityHealth.IsDead)
                {
                    continue;
                }
                int damage = attack.Damage;
                foreach (Effect effect in attacker.Effects)
                {
                    if (effect is AttackEffect attackEffect)
                    {
                        attackEffect.Apply(ref damage);
                    }
                }
                foreach (Effect effect in defender.Effects)
                {
                    if (effect is DefenseEffect defenseEffect)
                    {
                        defenseEffect.Apply(ref damage);
                    }
                }
                defender.EntityHealth.GetDamage(damage, attack.HitBoxPartType);
                _frameEvents.Add(new TimelineEvent(frame, defenderSlot, attack.DefenderId, TimelineEventType.HitLanded, currentStage, attack.HitWorldPosition, attack.HitBoxPartType, damage));
                EntityActionSlotSnapshot slot = _workingSlots[defenderSlot];
                if (slot.ActionType != BattleActionType.None)
                {
                    // When one defender takes several hits in a frame, this also finishes the
                    // forced action left by the previous hit, and the last hit's forced action is
                    // the one that stays.
                    _actions[slot.ActionType].Finish(defender, slot.ActionData, slot.DecisionResult);
                }
                if (defender.EntityHealth.IsDead)
                {
                    _workingSlots[defenderSlot] = EntityActionSlotSnapshot.CreateNone(frame, slot.LastCompletedActionType);
                    _frameEvents.Add(new TimelineEvent(frame, defenderSlot, attack.DefenderId, TimelineEventType.EntityDied, currentStage, defender.KinematicCharacterMotor.TransientPosition));
                }
                else
                {
                    // The forced action starts now; for example, at frame 120 with 18 total frames
                    // it is expected to end at 138.
                    _workingSlots[defenderSlot] = new EntityActionSlotSnapshot
                    {
                        ActionType = attack.ForcedDecisionResult.ActionType,
                        DecisionResult = attack.ForcedDecisionResult,
                        ActionData = attack.ForcedActionData,
                        LastCompletedActionType = slot.LastCompletedActionType,
                        ActionStartFrame = frame,
                        EstimatedEndFrame = frame + attack.ForcedActionData.TotalFrames
                    };
                    _frameEvents.Add(new TimelineEvent(frame, defenderSlot, attack.DefenderId, TimelineEventType.Staggered, currentStage, defender.KinematicCharacterMotor.TransientPosition));
                }
            }
            _pendingAttacks.Clear();
        }
    }
}
