using Cysharp.Threading.Tasks;

namespace Code.OfficeGame.BattleMode.Actions.Deciders
{
    public enum DeciderType
    {
        AsIs,
        Position
    }

    /// <summary>
    /// Asks the player for what an action needs: mounted on the deciding entity, queried until a
    /// result is Decided or cancelled, then unmounted.
    /// </summary>
    public abstract class BattleActionDecider
    {
        public abstract DeciderType DeciderType { get; }

        public abstract void MountDecider(EntityProperties entity);

        public abstract UniTask<BattleActionDecisionResult> GetDecision();

        public abstract void UnmountDecider();
    }

    /// <summary>
    /// For actions that need nothing more than their type: decided at once.
    /// </summary>
    public class AsIsBattleActionDecider : BattleActionDecider
    {
        public override DeciderType DeciderType => DeciderType.AsIs;

        public override void MountDecider(EntityProperties entity)
        {
        }

        public override UniTask<BattleActionDecisionResult> GetDecision()
        {
            return UniTask.FromResult<BattleActionDecisionResult>(new AsIsBattleActionDeciderResult
            {
                ResultCode = BattleActionDecisionResultCode.Decided
            });
        }

        public override void UnmountDecider()
        {
        }
    }
}
