/*
 * Creates and destroys player decision marker objects from the prefab in the config handed in at
 * construction. Each new instance starts hidden and survives scene loads, so it stays around until
 * it is passed to ReleaseMarkerInstance or destroyed some other way.
 */
using Code.OfficeGame.BattleMode.Actions.Player;
using Code.Infrastructure.Utils;
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Marker
{
    // Фабрика, упрощаем создание и отчистку маркеров
    public class MarkerManager
    {
        private PlayerDecisionMarkerConfig _playerDecisionMarkerConfig;

        public MarkerManager(SingleConfig<PlayerDecisionMarkerConfig> config)
        {
            _playerDecisionMarkerConfig = config.Config;
        }

        public PlayerDecisionMarker GetMarkerInstance()
        {
            var instance = Object.Instantiate(_playerDecisionMarkerConfig.PlayerDecisionMarkerPrefab);
            instance.Toggle(false);
            // Without this, the marker would be destroyed with the scene when another scene loads.
            Object.DontDestroyOnLoad(instance);
            return instance;
        }

        public void ReleaseMarkerInstance(PlayerDecisionMarker marker)
        {
            Object.Destroy(marker.gameObject);
        }
    }
}
