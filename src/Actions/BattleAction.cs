using Code.OfficeGame.BattleMode.Actions.Deciders;
using Code.OfficeGame.BattleMode.HitBoxes;
using Code.OfficeGame.BattleMode.Timeline;
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Actions
{
    public enum BattleActionType
    {
        None,
        Move,
        Wait,
        Stugger
    }

    public enum BattleActionDecisionResultCode
    {
        Deciding,
        Decided,
        CancelDecision
    }

    /// <summary>
    /// What an action may ask of the simulation while it is ticked; BattleSimulator implements it.
    /// </summary>
    public interface IBattleSimulationContext
    {
        float TickDelta { get; }
        int CurrentSimFrame { get; }
        bool IsBaking { get; }
        int GetSlotIndex(EntityId entityId);
        void SubmitAttack(EntityId attackerId, EntityId defenderId, HitBoxPartType hitPart, Vector3 hitWorldPosition, EntityAttackedData attackedData);
        void RecordHitboxVisual(BoxCollider box, Color color);
    }

    /// <summary>
    /// One kind of action: mounting turns a decision into the data that is ticked frame by frame
    /// until it is finished.
    /// </summary>
    public abstract class BattleAction
    {
        protected IBattleSimulationContext SimulationContext { get; private set; }

        public abstract BattleActionType ActionType { get; }
        public abstract DeciderType DeciderType { get; }

        public abstract BattleActionData MountAndGetFrames(EntityProperties entity, BattleActionDecisionResult result);

        public abstract void Tick(float tickDelta, EntityProperties entity,
            BattleActionDecisionResult battleActionDecisionResult, BattleActionData battleActionData);

        public virtual void PostPhysicsTick(EntityProperties entity,
            BattleActionDecisionResult battleActionDecisionResult, BattleActionData battleActionData)
        {
        }

        public abstract void Finish(EntityProperties entity, BattleActionData actionData, BattleActionDecisionResult result);

        public void SetSimulationContext(IBattleSimulationContext context)
        {
            SimulationContext = context;
        }
    }
}
