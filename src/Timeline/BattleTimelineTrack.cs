/*
 * Holds a baked battle as a list of frame snapshots plus a flat list of all their events.
 * Initialize starts the track from frame zero, AppendFrame adds frames, and TruncateAfter drops
 * frames and events after a given frame. Each frame marks its ready slots in a 64-bit mask, with
 * bit i for slot i, which the pause and ready-slot queries scan. Slot snapshots copy their
 * decision and action data through GetSnapshot when cloned.
 */
using System;
using System.Collections.Generic;
using Code.OfficeGame.BattleMode.Actions;
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Timeline
{
    /// <summary>
    /// An immutable record of something that happened on a frame. HitPart defaults to Head and
    /// Value defaults to 0 when they are not given.
    /// </summary>
    public readonly struct TimelineEvent
    {
        public readonly int Frame;
        public readonly int SlotIndex;
        public readonly EntityId EntityId;
        public readonly TimelineEventType EventType;
        public readonly int InterruptionStage;
        public readonly Vector3 WorldPosition;
        public readonly HitBoxes.HitBoxPartType HitPart;
        public readonly int Value;

        public TimelineEvent(
            int frame,
            int slotIndex,
            EntityId entityId,
            TimelineEventType eventType,
            int interruptionStage,
            Vector3 worldPosition = default,
            HitBoxes.HitBoxPartType hitPart = HitBoxes.HitBoxPartType.Head,
            int value = 0)
        {
            Frame = frame;
            SlotIndex = slotIndex;
            EntityId = entityId;
            EventType = eventType;
            InterruptionStage = interruptionStage;
            WorldPosition = worldPosition;
            HitPart = hitPart;
            Value = value;
        }
    }

    /// <summary>
    /// The action state of one slot in one frame. Copying the struct shares its decision and data
    /// objects, while Clone snapshots them.
    /// </summary>
    public struct EntityActionSlotSnapshot
    {
        public BattleActionType ActionType;
        public BattleActionDecisionResult DecisionResult;
        public BattleActionData ActionData;
        public BattleActionType LastCompletedActionType;
        public int ActionStartFrame;
        public int EstimatedEndFrame;

        public readonly EntityActionSlotSnapshot Clone()
        {
            // A null decision or null data stays null in the clone.
            return new EntityActionSlotSnapshot
            {
                ActionType = ActionType,
                DecisionResult = DecisionResult?.GetSnapshot(),
                ActionData = ActionData?.GetSnapshot(),
                LastCompletedActionType = LastCompletedActionType,
                ActionStartFrame = ActionStartFrame,
                EstimatedEndFrame = EstimatedEndFrame
            };
        }

        /// <summary>
        /// An idle slot: a None action that is already Decided, with zero frames, finished, and
        /// starting and ending on the given frame. CreateNone(90) gives start 90 and end 90, and
        /// GetReadySlotsAt treats such slots as needing a decision.
        /// </summary>
        public static EntityActionSlotSnapshot CreateNone(int frame, BattleActionType lastCompleted = BattleActionType.None)
        {
            return new EntityActionSlotSnapshot
            {
                ActionType = BattleActionType.None,
                DecisionResult = new AsIsBattleActionDeciderResult
                {
                    ActionType = BattleActionType.None,
                    ResultCode = BattleActionDecisionResultCode.Decided
                },
                ActionData = new NoneBattleActionData { TotalFrames = 0, Finished = true },
                LastCompletedActionType = lastCompleted,
                ActionStartFrame = frame,
                EstimatedEndFrame = frame
            };
        }
    }

    public sealed class BattleFrameSnapshot
    {
        public int Frame;
        public int InterruptionStage;
        public EntityFrameSnapshot[] Entities;
        /// <summary>
        /// Bit i set means slot i is ready to decide on this frame; a ulong covers at most 64
        /// slots.
        /// </summary>
        public ulong ReadySlotsMask;
        public TimelineEvent[] Events;
        public FrameHitboxVisual[] HitboxVisuals;
    }

    public sealed class BattleTimelineTrack
    {
        private readonly List<BattleFrameSnapshot> _frames = new(512);
        private readonly List<TimelineEvent> _allEvents = new(64);

        public int FrameCount => _frames.Count;
        /// <summary>
        /// Returns 0 for both an empty track and a one-frame track, so check FrameCount to tell
        /// them apart.
        /// </summary>
        public int LastFrame => _frames.Count > 0 ? _frames.Count - 1 : 0;
        public IReadOnlyList<TimelineEvent> AllEvents => _allEvents;

        public void Initialize(BattleFrameSnapshot frameZero)
        {
            _frames.Clear();
            _allEvents.Clear();
            // Events of frame zero go into AllEvents like those of any appended frame.
            AppendFrame(frameZero);
        }

        public BattleFrameSnapshot GetFrame(int frame)
        {
            if (_frames.Count == 0) throw new InvalidOperationException("Timeline track is empty.");
            // Out-of-range requests are clamped: frame 1000 on a 300-frame track returns frame
            // 299, and negative frames return frame 0.
            int clamped = Math.Clamp(frame, 0, _frames.Count - 1);
            return _frames[clamped];
        }

        public void TruncateAfter(int keepUpToFrame)
        {
            // Keeps frames 0 to keepUpToFrame, so 50 on a 120-frame track leaves 51 frames. Events
            // stamped after it are removed backward, so RemoveAt does not shift indices still to
            // be visited.
            int removeFrom = keepUpToFrame + 1;
            if (removeFrom < _frames.Count) _frames.RemoveRange(removeFrom, _frames.Count - removeFrom);
            for (int i = _allEvents.Count - 1; i >= 0; i--)
            {
                if (_allEvents[i].Frame > keepUpToFrame) _allEvents.RemoveAt(i);
            }
        }

        public void AppendFrame(BattleFrameSnapshot snapshot)
        {
            _frames.Add(snapshot);
            if (snapshot.Events is { Length: > 0 })
                _allEvents.AddRange(snapshot.Events);
        }

        public int FindNextPauseFrame(int fromFrame)
        {
            // Only frames after fromFrame are searched. When no later frame has a ready slot, it
            // returns LastFrame, which may equal fromFrame.
            for (int f = fromFrame + 1; f < _frames.Count; f++)
            {
                if (_frames[f].ReadySlotsMask != 0UL) return f;
            }
            return LastFrame;
        }

        public int FindActionEndFrameForSlot(int fromFrame, int slotIndex)
        {
            // Tests only this slot's bit: slot 3 gives mask 8.
            ulong mask = 1UL << slotIndex;
            for (int f = fromFrame + 1; f < _frames.Count; f++)
            {
                if ((_frames[f].ReadySlotsMask & mask) != 0UL) return f;
            }
            return LastFrame;
        }

        public List<int> GetReadySlotsAt(int frame)
        {
            var result = new List<int>();
            var snapshot = GetFrame(frame);
            for (int i = 0; i < snapshot.Entities.Length; i++)
            {
                var entity = snapshot.Entities[i];
                // Dead entities, with health at or below 0, are skipped. A living entity is
                // included if its mask bit is set or its slot holds no action, so at frame zero
                // every living entity qualifies.
                if (entity.PhysicsAndVisuals.CurrentHealth.CurrentHealth <= 0) continue;
                bool ready = (snapshot.ReadySlotsMask & (1UL << i)) != 0;
                bool empty = entity.ActionSlot.ActionType == BattleActionType.None;
                if (ready || empty) result.Add(i);
            }
            return result;
        }
    }
}
