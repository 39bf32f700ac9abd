using System.Collections.Generic;
using System.Threading;
using Code.Infrastructure.UI;
using Code.OfficeGame.BattleMode.Actions;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Code.OfficeGame.BattleMode.UI
{
    /// <summary>
    /// The action menu: one button for each action type of the deciding entity, labelled with it.
    /// </summary>
    public class BattleActionDecisionPanel : UIPanel
    {
        [SerializeField] private Button actionButtonPrefab;
        [SerializeField] private RectTransform buttonsContainer;

        private readonly List<Button> _buttons = new();
        private BattleActionType? _clickedType;

        public void SetEntityInfo(IEnumerable<BattleActionType> actionTypes)
        {
            foreach (var button in _buttons) Destroy(button.gameObject);
            _buttons.Clear();

            foreach (var actionType in actionTypes)
            {
                var button = Instantiate(actionButtonPrefab, buttonsContainer);
                button.GetComponentInChildren<TMP_Text>(true).SetText(actionType.ToString());
                button.onClick.AddListener(() => _clickedType = actionType);
                _buttons.Add(button);
            }
        }

        /// <summary>
        /// Waits frame by frame for a click on one of the buttons and returns its type.
        /// </summary>
        public async UniTask<BattleActionType> GetDecision(CancellationToken ct)
        {
            _clickedType = null;
            while (_clickedType == null)
                await UniTask.Yield(PlayerLoopTiming.Update, ct);
            return _clickedType.Value;
        }
    }
}
