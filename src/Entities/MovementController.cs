using KinematicCharacterController;
using UnityEngine;

namespace Code.Game.Gameplay.Player
{
    public struct AICharacterInputs
    {
        public Vector3 MoveVector;
        public Quaternion Look;
    }

    /// <summary>
    /// Drives the character motor from inputs: it walks along the input at MaxStableMoveSpeed and
    /// faces the input's look. A frozen controller neither moves nor turns the motor.
    /// </summary>
    public class MovementController : MonoBehaviour, ICharacterController
    {
        public KinematicCharacterMotor Motor;
        public float MaxStableMoveSpeed = 4f;
        public bool Freeze = true;
        public Vector3 MoveInputVector;
        public Vector3 InternalVelocityAdd;

        private Quaternion _lookInput = Quaternion.identity;

        private void Start()
        {
            Motor.CharacterController = this;
        }

        public void SetInputs(ref AICharacterInputs inputs)
        {
            MoveInputVector = inputs.MoveVector;
            _lookInput = inputs.Look;
        }

        public void UpdateRotation(ref Quaternion currentRotation, float deltaTime)
        {
            if (!Freeze) currentRotation = _lookInput;
        }

        public void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime)
        {
            currentVelocity = Freeze ? Vector3.zero : MoveInputVector * MaxStableMoveSpeed + InternalVelocityAdd;
        }
    }
}
