using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Code.OfficeGame.BattleMode.Actions.AI
{
    public enum EnemyDeciderTypes
    {
        Wait
    }

    /// <summary>
    /// Decides an enemy's action without input and mounts it, returning the decision with the data
    /// that the action gives for it.
    /// </summary>
    public abstract class EnemyDecider
    {
        public abstract EnemyDeciderTypes EnemyDeciderType { get; }

        public abstract UniTask<(BattleActionDecisionResult, BattleActionData)> DecideEnemy(CancellationToken ct,
            EntityProperties entity, Dictionary<BattleActionType, BattleAction> actions);
    }

    /// <summary>
    /// The plainest enemy: it always waits.
    /// </summary>
    public class WaitEnemyDecider : EnemyDecider
    {
        public override EnemyDeciderTypes EnemyDeciderType => EnemyDeciderTypes.Wait;

        public override UniTask<(BattleActionDecisionResult, BattleActionData)> DecideEnemy(CancellationToken ct,
            EntityProperties entity, Dictionary<BattleActionType, BattleAction> actions)
        {
            BattleActionDecisionResult result = new AsIsBattleActionDeciderResult
            {
                ActionType = BattleActionType.Wait,
                ResultCode = BattleActionDecisionResultCode.Decided
            };
            return UniTask.FromResult((result, actions[result.ActionType].MountAndGetFrames(entity, result)));
        }
    }
}
