/*
 * A wait action that keeps an entity idle for a fixed 120 ticks. On its first Tick it cross-fades
 * the animator to WalkBlend over half a second and calls ResetAnimatorPosition. Each tick then
 * counts WaitFrames down and finishes the action when the count reaches zero. It uses the as-is
 * decider, and Finish does nothing.
 */
using Code.Infrastructure.Utils;
using Code.OfficeGame.BattleMode.Actions.Deciders;
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Actions
{
    public class BattleActionWait : BattleAction
    {
        private int EntryStateHash => Animator.StringToHash("WalkBlend");
        
        public override void Tick(float tickDelta, EntityProperties entity,
            BattleActionDecisionResult battleActionDecisionResult, BattleActionData battleActionData)
        {
            var waitData = battleActionData as WaitBattleActionData;
            // Data of the wrong type ends the action immediately.
            if (waitData is null)
            {
                battleActionData.Finished = true;
                return;
            }
            
            if (!waitData.StartedWaiting)
            {
                waitData.StartedWaiting = true;
                var animator = entity.animator;

                float transitionDurationSeconds = 0.5f;
                animator.CrossFadeInFixedTime(EntryStateHash, transitionDurationSeconds);

                animator.ResetAnimatorPosition();
            }

            // Decremented before the check, so 120 frames finish on the 120th Tick; a value of 1
            // or less finishes on the first.
            waitData.WaitFrames--;

            if (waitData.WaitFrames <= 0)
            {
                battleActionData.Finished = true;
            }
        }

        public override BattleActionType ActionType => BattleActionType.Wait;

        public override DeciderType DeciderType => DeciderType.AsIs;

        public override BattleActionData MountAndGetFrames(EntityProperties entity, BattleActionDecisionResult result)
        {
            return new WaitBattleActionData
            {
                WaitFrames = 120,
            };
        }

        public override void Finish(EntityProperties entity, BattleActionData actionData, BattleActionDecisionResult result)
        {
        }
    }
}
