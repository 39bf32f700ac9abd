/*
 * Result objects that carry a decider's choice for one battle action. The base type holds the
 * action type and a result code, and each subclass adds its own payload: position and rotation,
 * rotation only, a frame count, or nothing. GetSnapshot builds a new object of the same concrete
 * type with every field copied. RestoreSnapshot writes a snapshot's fields back into the existing
 * instance, so a result can be saved and later rolled back in place. The typed subclasses restore
 * only from a snapshot of their own type, while the as-is result takes the base fields from any
 * result.
 */
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Actions
{
    public abstract class BattleActionDecisionResult
    {
        public BattleActionType ActionType;
        public BattleActionDecisionResultCode ResultCode;
        
        /// <summary>
        /// Implementations return a new instance, so later changes to this result do not reach the
        /// snapshot; Vector3 and Quaternion are Unity structs and are copied by value.
        /// </summary>
        public abstract BattleActionDecisionResult GetSnapshot();
        /// <summary>
        /// Overwrites this instance's fields in place rather than replacing the object, so anything
        /// holding a reference to it sees the restored values.
        /// </summary>
        public abstract void RestoreSnapshot(BattleActionDecisionResult snapshot);
    }

    public class PositionBattleActionDeciderResult : BattleActionDecisionResult
    {
        public Vector3 Position;
        public Quaternion Rotation;

        public override BattleActionDecisionResult GetSnapshot()
        {
            return new PositionBattleActionDeciderResult
            {
                Position = Position,
                Rotation = Rotation,
                ActionType = ActionType,
                ResultCode = ResultCode
            };
        }

        public override void RestoreSnapshot(BattleActionDecisionResult snapshot)
        {
            // A snapshot of any other subclass fails this pattern match and is ignored, leaving
            // every field unchanged.
            if (snapshot is PositionBattleActionDeciderResult posSnapshot)
            {
                Position = posSnapshot.Position;
                Rotation = posSnapshot.Rotation;
                ActionType = posSnapshot.ActionType;
                ResultCode = posSnapshot.ResultCode;
            }
        }
    }

    public class RotationBattleActionDeciderResult : BattleActionDecisionResult
    {
        public Quaternion Rotation;

        public override BattleActionDecisionResult GetSnapshot()
        {
            return new RotationBattleActionDeciderResult
            {
                Rotation = Rotation,
                ActionType = ActionType,
                ResultCode = ResultCode
            };
        }

        public override void RestoreSnapshot(BattleActionDecisionResult snapshot)
        {
            if (snapshot is RotationBattleActionDeciderResult rotSnapshot)
            {
                Rotation = rotSnapshot.Rotation;
                ActionType = rotSnapshot.ActionType;
                ResultCode = rotSnapshot.ResultCode;
            }
        }
    }

    public class FrameBattleActionDeciderResult : BattleActionDecisionResult
    {
        public int FrameCount;

        public override BattleActionDecisionResult GetSnapshot()
        {
            return new FrameBattleActionDeciderResult
            {
                FrameCount = FrameCount,
                ActionType = ActionType,
                ResultCode = ResultCode
            };
        }

        public override void RestoreSnapshot(BattleActionDecisionResult snapshot)
        {
            if (snapshot is FrameBattleActionDeciderResult frameSnapshot)
            {
                FrameCount = frameSnapshot.FrameCount;
                ActionType = frameSnapshot.ActionType;
                ResultCode = frameSnapshot.ResultCode;
            }
        }
    }

    public class AsIsBattleActionDeciderResult : BattleActionDecisionResult
    {
        public override BattleActionDecisionResult GetSnapshot()
        {
            return new AsIsBattleActionDeciderResult
            {
                ActionType = ActionType,
                ResultCode = ResultCode
            };
        }

        public override void RestoreSnapshot(BattleActionDecisionResult snapshot)
        {
            // There is no type check here, so the base fields are taken from a result of any
            // subclass; a null snapshot throws a NullReferenceException on this access.
            ActionType = snapshot.ActionType;
            ResultCode = snapshot.ResultCode;
        }
    }
}
