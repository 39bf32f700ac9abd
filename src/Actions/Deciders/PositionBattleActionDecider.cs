using Code.OfficeGame.BattleMode.Actions.Player;
using Code.OfficeGame.BattleMode.Marker;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Actions.Deciders
{
    /// <summary>
    /// Picks a point on the floor under the pointer, at the entity's height. Each call waits frame
    /// by frame: the right button cancels, a new point under the pointer is returned as Deciding
    /// with the marker shown there, and the left button decides the point. Waiting ends with the
    /// entity: its destruction cancels the decision.
    /// </summary>
    public class PositionBattleActionDecider : BattleActionDecider
    {
        private readonly MarkerManager _markerManager;
        private EntityProperties _entity;
        private PlayerDecisionMarker _marker;
        private Vector3? _lastPoint;

        public PositionBattleActionDecider(MarkerManager markerManager)
        {
            _markerManager = markerManager;
        }

        public override DeciderType DeciderType => DeciderType.Position;

        public override void MountDecider(EntityProperties entity)
        {
            _entity = entity;
            _lastPoint = null;
            _marker = _markerManager.GetMarkerInstance();
        }

        public override async UniTask<BattleActionDecisionResult> GetDecision()
        {
            var origin = _entity.KinematicCharacterMotor.TransientPosition;
            var floor = new Plane(Vector3.up, origin);

            while (true)
            {
                await UniTask.Yield(PlayerLoopTiming.Update, _entity.destroyCancellationToken);

                if (Input.GetMouseButtonDown(1))
                    return new PositionBattleActionDeciderResult { ResultCode = BattleActionDecisionResultCode.CancelDecision };

                var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
                if (!floor.Raycast(ray, out var enter)) continue;
                var point = ray.GetPoint(enter);

                var isClick = Input.GetMouseButtonDown(0);
                if (!isClick && _lastPoint == point) continue;

                _lastPoint = point;
                _marker.transform.position = point;
                _marker.Toggle(true);

                var toPoint = point - origin;
                toPoint.y = 0f;
                return new PositionBattleActionDeciderResult
                {
                    Position = point,
                    Rotation = toPoint.sqrMagnitude > 0.0001f
                        ? Quaternion.LookRotation(toPoint, Vector3.up)
                        : _entity.KinematicCharacterMotor.TransientRotation,
                    ResultCode = isClick ? BattleActionDecisionResultCode.Decided : BattleActionDecisionResultCode.Deciding
                };
            }
        }

        public override void UnmountDecider()
        {
            if (_marker != null) _markerManager.ReleaseMarkerInstance(_marker);
            _marker = null;
            _entity = null;
        }
    }
}
