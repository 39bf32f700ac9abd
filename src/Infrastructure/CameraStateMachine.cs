namespace Code.Infrastructure.Camera
{
    public abstract class CameraState
    {
    }

    /// <summary>
    /// Holds the camera's current base state, the one the battle reads its flags from.
    /// </summary>
    public class CameraStateMachine
    {
        public CameraStateMachine(CameraState initialState)
        {
            CurrentBaseState = initialState;
        }

        public CameraState CurrentBaseState { get; }
    }
}

namespace Code.Game.OfficeGame.BattleMode
{
    /// <summary>
    /// The camera in battle; battleDeciding is on while the player picks a target.
    /// </summary>
    public class CameraBattleModeState : Code.Infrastructure.Camera.CameraState
    {
        public bool battleDeciding;
    }
}
