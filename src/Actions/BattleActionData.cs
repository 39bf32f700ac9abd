using UnityEngine;

namespace Code.OfficeGame.BattleMode.Actions
{
    /// <summary>
    /// The running state of a mounted action. Snapshots are copies, so a copy can be ticked while
    /// the one stored in a frame stays as it was.
    /// </summary>
    public abstract class BattleActionData
    {
        public int TotalFrames;
        public bool Finished;

        /// <summary>
        /// Every field is a value, or an array that is never written after mounting, so a member-wise
        /// copy shares no state that ticking changes.
        /// </summary>
        public BattleActionData GetSnapshot()
        {
            return (BattleActionData)MemberwiseClone();
        }
    }

    public class NoneBattleActionData : BattleActionData
    {
    }

    public class MovementBattleActionData : BattleActionData
    {
        public bool IsRotateOnly;
        public Vector3[] Corners;
        public int CurrentCornerIndex;
        public int CurrentFrame;
        public bool WasStarted;
    }

    public class WaitBattleActionData : BattleActionData
    {
        public int WaitFrames;
        public bool StartedWaiting;
    }

    public class StuggerActionData : BattleActionData
    {
        public int TransitionFrames;
        public int CurrentFrame;
        public float KnockbackDistance;
        public float KnockbackSpeed;
        public Vector3 KnockbackDirection;
    }
}
