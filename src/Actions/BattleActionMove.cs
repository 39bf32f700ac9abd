/*
 * Moves an entity to a decided position and facing over fixed simulation ticks. MountAndGetFrames
 * plans the move. Near the goal it becomes a rotate-only turn sized by turn speed. Otherwise both
 * ends are snapped to the NavMesh, a straight segment is used when nothing blocks it, and a
 * computed corner path is used when something does. A frame budget comes from horizontal path
 * length and maximum speed, and an unreachable goal yields a zero-frame, already-finished plan.
 * Each Tick steers toward the current corner through AICharacterInputs, PostPhysicsTick ends the
 * move on arrival or after a timeout, and Finish clears velocity and freezes the controller.
 */
using System.Linq;
using Code.Game.Gameplay.Player;
using Code.OfficeGame.BattleMode.Actions.Deciders;
using Code.OfficeGame.BattleMode.Timeline;
using UnityEngine;
using UnityEngine.AI;

namespace Code.OfficeGame.BattleMode.Actions
{
    public class BattleActionMove : BattleAction
    {
        /// <summary>
        /// Horizontal radius within which a corner or the goal counts as reached;
        /// CalculatePathFrames also subtracts it from the path length.
        /// </summary>
        private const float StoppingDistance         = 0.15f;
        /// <summary>
        /// On the final segment, closer than this the entity turns to the decided rotation instead
        /// of facing its travel direction.
        /// </summary>
        private const float RotateDistance           = 1.0f;
        /// <summary>
        /// A start or target farther than this from the NavMesh makes the plan finish at once with
        /// zero frames.
        /// </summary>
        private const float NavMeshSampleRadius      = 1.5f;
        /// <summary>
        /// Only used to size rotate-only plans, never to limit turning while walking.
        /// </summary>
        private const float TurnSpeedDegPerSec       = 720f; 
        /// <summary>
        /// Grace frames past the planned TotalFrames before PostPhysicsTick forces the move to end.
        /// </summary>
        private const int StuckExtraFrames           = 90;

        private static readonly int MoveStateHash = Animator.StringToHash("WalkBlend");

        public override BattleActionType ActionType => BattleActionType.Move;
        public override DeciderType DeciderType => DeciderType.Position;

        public override BattleActionData MountAndGetFrames(EntityProperties entity, BattleActionDecisionResult result)
        {
            var data = new MovementBattleActionData();
            var decision = (PositionBattleActionDeciderResult)result;

            var currentPos = entity.KinematicCharacterMotor.TransientPosition;
            var targetPos = decision.Position;
            // Height is dropped so that only horizontal distance decides between rotate-only and
            // walking.
            var delta = targetPos - currentPos;
            delta.y = 0f;
            
            if (delta.magnitude <= StoppingDistance)
            {
                data.IsRotateOnly   = true;
                data.Corners        = null;

                var currentRot  = entity.KinematicCharacterMotor.TransientRotation;
                var targetRot   = decision.Rotation;
                var rotAngle    = Quaternion.Angle(currentRot, targetRot);

                // A turn under one degree counts as already facing the goal, so the plan is empty
                // and finished.
                if (rotAngle < 1f)
                {
                    data.TotalFrames = 0;
                    data.Finished    = true;
                }
                else
                {
                    // If FixedTickDelta were 1/60, this gives 12 degrees per frame, and a 90
                    // degree turn takes ceil(7.5) = 8 frames; the floor of 2 keeps even small
                    // turns spread over two ticks.
                    const float degreesPerFrame = BattleSimulator.FixedTickDelta * TurnSpeedDegPerSec;
                    data.TotalFrames = Mathf.Max(2, Mathf.CeilToInt(rotAngle / degreesPerFrame));
                }

                return data;
            }

            var hasFrom = NavMesh.SamplePosition(currentPos, out var fromHit, NavMeshSampleRadius, NavMesh.AllAreas);
            var hasTo = NavMesh.SamplePosition(targetPos, out var toHit, NavMeshSampleRadius, NavMesh.AllAreas);

            // Either end missing the NavMesh aborts the move instead of walking off-mesh.
            if (!hasFrom || !hasTo)
            {
                data.TotalFrames = 0;
                data.Finished    = true;
                return data;
            }

            var navFrom = fromHit.position;
            var navTo = toHit.position;
            // NavMesh.Raycast returns true when a NavMesh edge blocks the line, so false means the
            // snapped points see each other and a single segment is enough.
            if (!NavMesh.Raycast(navFrom, navTo, out _, NavMesh.AllAreas))
            {
                // The first corner is the motor's actual position, not the snapped one, so motion
                // starts where the entity stands; the last corner is the snapped target.
                data.Corners             = new Vector3[] { currentPos, navTo };
                // Index 0 is the starting point, so steering begins with corner 1.
                data.CurrentCornerIndex  = 1;
                data.TotalFrames         = CalculatePathFrames(data.Corners, entity.MovementController);

                return data;
            }

            var navPath = new NavMeshPath();
            // Only a complete path with at least two corners is used; a partial or failed path
            // finishes the plan with zero frames.
            if (NavMesh.CalculatePath(navFrom, navTo, NavMesh.AllAreas, navPath)
                && navPath.status == NavMeshPathStatus.PathComplete
                && navPath.corners.Length > 1)
            {
                var corners = navPath.corners;
                // The path's endpoints are replaced with the real start and the snapped goal,
                // matching the straight-line case.
                corners[0] = currentPos;
                corners[^1]  = navTo;

                data.Corners            = corners;
                data.CurrentCornerIndex = 1;
                data.TotalFrames        = CalculatePathFrames(data.Corners, entity.MovementController);
            }
            else
            {
                data.TotalFrames = 0;
                data.Finished    = true;
            }

            return data;
        }

        public override void Tick(float tickDelta, EntityProperties entity,
            BattleActionDecisionResult battleActionDecisionResult, BattleActionData battleActionData)
        {
            var data     = battleActionData as MovementBattleActionData;
            var decision = battleActionDecisionResult as PositionBattleActionDeciderResult;
            // Data or a decision of the wrong type ends the action immediately.
            if (data == null || decision == null)
            {
                battleActionData.Finished = true;
                return;
            }

            var movementController = entity.MovementController;
            // Cleared every tick because Finish sets Freeze to true.
            movementController.Freeze = false;

            // Incremented before use, so the first tick sees CurrentFrame 1.
            data.CurrentFrame++;

            if (data.IsRotateOnly)
            {
                var currentRot  = movementController.Motor.TransientRotation;
                var targetRot   = decision.Rotation;
                var rotAngle    = Quaternion.Angle(currentRot, targetRot);
                // Spreads the remaining angle evenly over the frames left, including this one.
                // With TotalFrames 8 at frame 1 and 90 degrees left, that is 11.25 degrees. The
                // floor of 1 keeps the divisor positive once past the budget.
                var remaining   = Mathf.Max(1, data.TotalFrames - data.CurrentFrame + 1);
                var rotStep     = rotAngle / remaining;
                var nextRot     = Quaternion.RotateTowards(currentRot, targetRot, rotStep);
                
                entity.KinematicCharacterMotor.SetRotation(nextRot);
                StopMovementInputs(movementController);

                // Ends when the budget runs out or the facing is within half a degree, then snaps
                // exactly to the decided rotation.
                if (data.CurrentFrame >= data.TotalFrames || rotAngle <= 0.5f)
                {
                    entity.KinematicCharacterMotor.SetRotation(decision.Rotation);
                    battleActionData.Finished = true;
                }

                return;
            }

            // A plan with no corners, or with every corner already consumed, just snaps to the
            // final facing and stops.
            if (data.Corners == null || data.CurrentCornerIndex >= data.Corners.Length)
            {
                entity.KinematicCharacterMotor.SetRotation(decision.Rotation);
                StopMovementInputs(movementController);

                battleActionData.Finished = true;
                return;
            }

            // Animation setup runs once, on the first walking tick; root motion is turned off so
            // the motor alone moves the entity.
            if (!data.WasStarted)
            {
                data.WasStarted = true;
                entity.animator.applyRootMotion = false;
                entity.animator.CrossFadeInFixedTime(MoveStateHash, 0.16666667f);
            }

            var pos = entity.KinematicCharacterMotor.TransientPosition;
            // Skips every corner already within StoppingDistance, possibly several in one call.
            AdvanceCorners(data, pos);

            if (data.CurrentCornerIndex >= data.Corners.Length)
            {
                entity.KinematicCharacterMotor.SetRotation(decision.Rotation);
                StopMovementInputs(movementController);

                battleActionData.Finished = true;
                return;
            }

            var nextPoint   = data.Corners[data.CurrentCornerIndex];
            var toNext      = nextPoint - pos;
            toNext.y        = 0f;
            var distance    = toNext.magnitude;
            // The direction is zero when almost on top of the corner, which avoids dividing by a
            // near-zero distance.
            var desiredDir  = distance > 0.0001f ? toNext / distance : Vector3.zero;
            var isLastPoint = data.CurrentCornerIndex == data.Corners.Length - 1;
            var isClosePoint = isLastPoint && distance < RotateDistance;

            // On the last segment, a tick that would overshoot is scaled down. For example, speed
            // 10 and tickDelta 0.05 give frameDelta 0.5; a distance of 0.3 then gives scale 0.6.
            var frameDelta     = movementController.MaxStableMoveSpeed * tickDelta;
            var finalStepScale = isLastPoint && distance < frameDelta && frameDelta > 0f
                ? distance / frameDelta
                : 1f;
            // Facing priority: the decided rotation near the end, then the travel direction, then
            // the current facing when there is no direction.
            var desiredLook = isClosePoint
                ? decision.Rotation
                : desiredDir.sqrMagnitude > 0.0001f
                    ? Quaternion.LookRotation(desiredDir, movementController.Motor.CharacterUp)
                    : movementController.Motor.TransientRotation;

            var inputs = new AICharacterInputs
            {
                MoveVector = desiredDir * finalStepScale,
                Look       = desiredLook,
            };

            // Only hands inputs to the controller; this method never moves the motor itself.
            movementController.SetInputs(ref inputs);
        }

        public override void PostPhysicsTick(EntityProperties entity,
            BattleActionDecisionResult battleActionDecisionResult, BattleActionData battleActionData)
        {
            // Skipped once Tick or an earlier pass has already ended the action.
            if (battleActionData.Finished) return;

            // Rotate-only and cornerless plans end in Tick, so only walking plans are checked
            // here.
            if (battleActionData is not MovementBattleActionData data
                || battleActionDecisionResult is not PositionBattleActionDeciderResult decision
                || data.IsRotateOnly
                || data.Corners == null)
            {
                return;
            }

            var currentPos = entity.KinematicCharacterMotor.TransientPosition;
            AdvanceCorners(data, currentPos);

            // The goal also counts as reached by distance alone, even if intermediate corners were
            // never consumed by index.
            var lastPoint = data.Corners[^1];
            var toEnd     = lastPoint - currentPos;
            toEnd.y       = 0f;

            var technicallyReachedEnd = data.CurrentCornerIndex >= data.Corners.Length
                || toEnd.sqrMagnitude <= StoppingDistance * StoppingDistance;
            // With TotalFrames 40, the move is forced to end once CurrentFrame exceeds 130.
            var timeoutReached = data.CurrentFrame > data.TotalFrames + StuckExtraFrames;

            if (technicallyReachedEnd || timeoutReached)
            {
                entity.KinematicCharacterMotor.SetRotation(decision.Rotation);
                StopMovementInputs(entity.MovementController);

                battleActionData.Finished = true;
            }
        }

        public override void Finish(EntityProperties entity, BattleActionData actionData,
            BattleActionDecisionResult result)
        {
            // Clears every remaining velocity and input and freezes the controller so the entity
            // does not drift after the action; Tick unfreezes it on the next move.
            entity.KinematicCharacterMotor.BaseVelocity = Vector3.zero;
            entity.MovementController.Freeze = true;
            entity.MovementController.InternalVelocityAdd = Vector3.zero;
            entity.MovementController.MoveInputVector = Vector3.zero;
        }

        /// <summary>
        /// Leaves CurrentCornerIndex equal to Corners.Length when every corner is reached; callers
        /// must ensure Corners is not null.
        /// </summary>
        private static void AdvanceCorners(MovementBattleActionData data, Vector3 pos)
        {
            while (data.CurrentCornerIndex < data.Corners.Length)
            {
                var toNext = data.Corners[data.CurrentCornerIndex] - pos;
                toNext.y = 0f;

                if (toNext.sqrMagnitude <= StoppingDistance * StoppingDistance)
                    data.CurrentCornerIndex++;
                else
                    break;
            }
        }

        /// <summary>
        /// Zero movement while keeping the current facing, plus a cleared base velocity, stops the
        /// entity on the spot.
        /// </summary>
        private static void StopMovementInputs(MovementController movementController)
        {
            var inputs = new AICharacterInputs
            {
                MoveVector = Vector3.zero,
                Look       = movementController.Motor.TransientRotation,
            };

            movementController.SetInputs(ref inputs);
            movementController.Motor.BaseVelocity = Vector3.zero;
        }
        
        /// <summary>
        /// Sums horizontal segment lengths, minus StoppingDistance, divided by the distance covered
        /// per fixed tick. For corners (0,0,0), (3,0,0) and (3,0,4) the total is 7, or 6.85 after
        /// the subtraction; at 0.1 per tick that gives ceil(68.5) = 69 frames. A speed near zero
        /// gives 0, and any other speed gives at least 1.
        /// </summary>
        private static int CalculatePathFrames(Vector3[] corners, MovementController movementController)
        {
            if (corners == null || corners.Length < 2) return 0;

            var totalDistance = 0f;
            for (int i = 1; i < corners.Length; i++)
            {
                var seg = corners[i] - corners[i - 1];
                seg.y = 0f;
                totalDistance += seg.magnitude;
            }

            var distanceToStop = Mathf.Max(0f, totalDistance - StoppingDistance);
            var movePerFixedFrame = movementController.MaxStableMoveSpeed * BattleSimulator.FixedTickDelta;

            return movePerFixedFrame <= 0.0001f
                ? 0
                : Mathf.Max(1, Mathf.CeilToInt(distanceToStop / movePerFixedFrame));
        }
    }
}
