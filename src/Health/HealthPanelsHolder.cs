/*
 * Writes each entity's health as "current / max" into the text of the same index, redrawing
 * whenever the timeline shows another frame or rebakes its track.
 */
using System;
using Code.OfficeGame.BattleMode.Timeline;
using R3;
using TMPro;
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Health
{
    /// <summary>
    /// One health text per slot, in slot order, showing the health of the frame on display.
    /// </summary>
    public class HealthPanelsHolder : MonoBehaviour
    {
        [SerializeField] private TMP_Text[] healthTexts;

        public IDisposable BindToTimeline(BattleTimeline timeline)
        {
            // A rebake leaves the frame number unchanged, so the current display frame is read
            // again from the new track.
            return Disposable.Combine(
                timeline.DisplayFrame.Subscribe(frame => Show(timeline.Track.GetFrame(frame))),
                timeline.OnTrackRebaked.Subscribe(track => Show(track.GetFrame(timeline.DisplayFrame.CurrentValue))));
        }

        private void Show(BattleFrameSnapshot snapshot)
        {
            // Stops at the shorter list: with 3 texts and 2 entities, the third text keeps
            // whatever it showed before.
            for (int i = 0; i < healthTexts.Length && i < snapshot.Entities.Length; i++)
            {
                var health = snapshot.Entities[i].PhysicsAndVisuals.CurrentHealth;
                healthTexts[i].SetText($"{health.CurrentHealth} / {health.MaxHealth}");
            }
        }
    }
}
