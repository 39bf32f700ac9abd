using Code.Infrastructure.Generators;
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Actions.Player
{
    /// <summary>
    /// The marker shown where the player points while deciding a position.
    /// </summary>
    public class PlayerDecisionMarker : MonoBehaviour
    {
        public void Toggle(bool isOn)
        {
            gameObject.SetActive(isOn);
        }
    }

    [Config("Configs/PlayerDecisionMarker")]
    [CreateAssetMenu(fileName = "PlayerDecisionMarkerConfig", menuName = "Configs/PlayerDecisionMarker")]
    public class PlayerDecisionMarkerConfig : ScriptableObject
    {
        public PlayerDecisionMarker PlayerDecisionMarkerPrefab;
    }
}
