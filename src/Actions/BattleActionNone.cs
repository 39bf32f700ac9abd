/*
 * A no-op battle action. It uses the as-is decider, mounts empty data, marks itself finished on
 * its first Tick, and does nothing in Finish.
 */
using Code.Infrastructure.Utils;
using UnityEngine;
using Code.OfficeGame.BattleMode.Actions.Deciders;

namespace Code.OfficeGame.BattleMode.Actions
{
    public class BattleActionNone : BattleAction
    {
        public override void Tick(float tickDelta, EntityProperties entity, BattleActionDecisionResult battleActionDecisionResult, BattleActionData battleActionData)
        {
            // Finishes on the very first tick, so this action never lasts beyond one frame.
            battleActionData.Finished = true;
        }

        public override BattleActionType ActionType => BattleActionType.None;
        public override DeciderType DeciderType => DeciderType.AsIs;

        public override BattleActionData MountAndGetFrames(EntityProperties entity, BattleActionDecisionResult result)
        {
            return new NoneBattleActionData();
        }

        public override void Finish(EntityProperties entity, BattleActionData actionData, BattleActionDecisionResult result)
        {
        }
    }
}
