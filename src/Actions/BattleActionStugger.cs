/*
 * Plays a stagger reaction with an optional knockback. The constructor picks this action's config
 * from the shared set. MountAndGetFrames copies the configured frame counts into new data. On the
 * first Tick, any missing counts are filled from the config and the animator cross-fades into the
 * stagger state. Each tick then moves and turns the entity along the knockback while distance
 * remains. After TotalFrames it snaps the animator back to WalkBlend and finishes.
 */
using Code.Game.Entities;
using Code.Infrastructure.Utils;
using Code.OfficeGame.BattleMode.Actions.Deciders;
using Code.OfficeGame.BattleMode.Timeline;
using System.Linq;
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Actions
{
    public class BattleActionStugger : BattleAction
    {
        private BattleActionParameters _actionParameters;
        /// <summary>
        /// Both hashes are recomputed on every access.
        /// </summary>
        private int EntryStateHash => Animator.StringToHash("WalkBlend");
        private int StuggerStateHash  => Animator.StringToHash("Stugger");

        public BattleActionStugger(MultipleConfig<BattleActionParameters> actionParameters)
        {
            // SingleOrDefault leaves the field null when no config matches and throws when more
            // than one does; MountAndGetFrames and the first Tick read from it.
            _actionParameters = actionParameters.Configs.SingleOrDefault(x => x.ActionType == ActionType);
        }
        
        public override BattleActionType ActionType => BattleActionType.Stugger;
        public override DeciderType DeciderType => DeciderType.AsIs;

        public override BattleActionData MountAndGetFrames(EntityProperties entity, BattleActionDecisionResult result)
        {
            return new StuggerActionData
            {
                TotalFrames = _actionParameters.TotalFrames,
                TransitionFrames = _actionParameters.TransitionFrames,
                Finished = false
            };
        }

        public override void Finish(EntityProperties entity, BattleActionData actionData,
            BattleActionDecisionResult result)
        {
            entity.KinematicCharacterMotor.BaseVelocity = Vector3.zero;
            entity.MovementController.Freeze = true;
        }

        public override void Tick(float tickDelta, EntityProperties entity,
            BattleActionDecisionResult battleActionDecisionResult, BattleActionData battleActionData)
        {
            if (battleActionData is not StuggerActionData stuggerActionData)
            {
                Debug.Log($"WrongData {battleActionData.GetType()}");
                battleActionData.Finished = true;
                return;
            }

            // Setup runs only on the first tick, before CurrentFrame is incremented.
            if (stuggerActionData.CurrentFrame == 0)
            {
                
                // A zero or negative value falls back to the config, which covers data created
                // without MountAndGetFrames.
                if (stuggerActionData.TotalFrames <= 0)
                    stuggerActionData.TotalFrames = _actionParameters.TotalFrames;
                
                if (stuggerActionData.TransitionFrames <= 0)
                    stuggerActionData.TransitionFrames  = _actionParameters.TransitionFrames;
                
                // For example, 6 transition frames with a FixedTickDelta of 0.02 give a 0.12
                // second cross-fade.
                var transitionDurationSeconds = stuggerActionData.TransitionFrames * BattleSimulator.FixedTickDelta;
                entity.SyncRootMotionToMotor();
                entity.animator.applyRootMotion = false;
                entity.animator.CrossFadeInFixedTime(StuggerStateHash, transitionDurationSeconds);
            }

            // Knockback applies only when distance, speed and direction are all non-zero.
            if (stuggerActionData.KnockbackDistance > 0 && stuggerActionData.KnockbackSpeed > 0 &&
                stuggerActionData.KnockbackDirection.sqrMagnitude > 0.0001f)
            {
                // The step is capped by the remaining distance, so the total never exceeds the
                // starting distance. Speed 4 at tickDelta 0.05 with 0.5 remaining gives steps of
                // 0.2, 0.2 and 0.1.
                var frameStep = Mathf.Min(stuggerActionData.KnockbackSpeed * tickDelta,
                    stuggerActionData.KnockbackDistance);

                var targetLook =
                    Quaternion.LookRotation(-stuggerActionData.KnockbackDirection, Vector3.up);
                // t is computed before the distance shrinks, so the final step has t = 1 and ends
                // exactly facing away from the knockback direction.
                var t  = frameStep / stuggerActionData.KnockbackDistance;
                var newRot = Quaternion.Slerp(entity.KinematicCharacterMotor.TransientRotation, targetLook, t);
                entity.KinematicCharacterMotor.SetRotation(newRot);
                
                stuggerActionData.KnockbackDistance -= frameStep;

                var offset = stuggerActionData.KnockbackDirection * frameStep;
                entity.KinematicCharacterMotor.MoveCharacter(entity.KinematicCharacterMotor.TransientPosition + offset);
            }
            
            // Counted after the movement, so a TotalFrames of 1 finishes on the first tick.
            stuggerActionData.CurrentFrame++;

            if (stuggerActionData.CurrentFrame >= stuggerActionData.TotalFrames)
            {
                entity.SyncRootMotionToMotor();
                // Update(0) applies the WalkBlend pose at once instead of on the animator's next
                // update.
                entity.animator.Play(EntryStateHash, 0, 0f);
                entity.animator.Update(0f); 
                battleActionData.Finished = true;
            }
        }
    }
}
