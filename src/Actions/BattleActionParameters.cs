/*
 * A ScriptableObject config asset that sets an action type's animation clip and frame counts;
 * StateHash hashes the clip name on each access, so AnimationClip must be assigned.
 */
using Code.Infrastructure.Generators;
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Actions
{
    [Config("Configs/BattleAction", true, false)]
    [CreateAssetMenu(fileName = "BattleActionConfig", menuName = "Configs/BattleAction")]
    public class BattleActionParameters : ScriptableObject
    {
        public BattleActionType ActionType;
        public AnimationClip AnimationClip;
        public int TotalFrames;
        public int TransitionFrames;
        
        public int StateHash => Animator.StringToHash(AnimationClip.name);
    }
}
