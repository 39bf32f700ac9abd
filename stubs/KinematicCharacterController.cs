// Stand-in for the Kinematic Character Controller package: a small working motor on an open floor
// with no collisions; its controller steers it and the system moves it.
using System.Collections.Generic;
using UnityEngine;

namespace KinematicCharacterController
{
    public interface ICharacterController
    {
        void UpdateRotation(ref Quaternion currentRotation, float deltaTime);
        void UpdateVelocity(ref Vector3 currentVelocity, float deltaTime);
    }

    // The simulated ("transient") pose is kept apart from the transform until the system moves it.
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public ICharacterController CharacterController;
        public Vector3 BaseVelocity;
        private Vector3? _moveTarget;

        public Vector3 TransientPosition { get; private set; }
        public Quaternion TransientRotation { get; private set; } = Quaternion.identity;
        public Vector3 Velocity { get; private set; }
        public Vector3 CharacterUp => TransientRotation * Vector3.up;
        public Transform Transform => transform;

        internal override void OnAwakeInternal()
        {
            (TransientPosition, TransientRotation) = (transform.position, transform.rotation);
            KinematicCharacterSystem.CharacterMotors.Add(this);
        }

        internal override void OnDestroyInternal() => KinematicCharacterSystem.CharacterMotors.Remove(this);

        public void SetPosition(Vector3 position)
        {
            transform.position = TransientPosition = position;
            _moveTarget = null;
        }

        public void SetRotation(Quaternion rotation) => transform.rotation = TransientRotation = rotation;

        // The next simulation goes straight to this point instead of asking for a velocity.
        public void MoveCharacter(Vector3 toPosition) => _moveTarget = toPosition;

        internal void Simulate(float deltaTime)
        {
            var start = TransientPosition;
            if (_moveTarget is Vector3 target)
            {
                TransientPosition = target;
                _moveTarget = null;
            }
            else
            {
                var rotation = TransientRotation;
                CharacterController?.UpdateRotation(ref rotation, deltaTime);
                CharacterController?.UpdateVelocity(ref BaseVelocity, deltaTime);
                TransientRotation = rotation;
                TransientPosition += BaseVelocity * deltaTime;
            }
            Velocity = deltaTime > 0f ? (TransientPosition - start) / deltaTime : Vector3.zero;
            transform.SetPositionAndRotation(TransientPosition, TransientRotation);
        }
    }

    public class PhysicsMover : MonoBehaviour
    {
        internal override void OnAwakeInternal() => KinematicCharacterSystem.PhysicsMovers.Add(this);
        internal override void OnDestroyInternal() => KinematicCharacterSystem.PhysicsMovers.Remove(this);
    }

    public static class KinematicCharacterSystem
    {
        public static List<KinematicCharacterMotor> CharacterMotors = new List<KinematicCharacterMotor>();
        public static List<PhysicsMover> PhysicsMovers = new List<PhysicsMover>();

        // Destroyed, disabled or inactive motors are skipped; movers have nothing to do.
        public static void Simulate(float deltaTime, List<KinematicCharacterMotor> motors, List<PhysicsMover> movers)
        {
            foreach (var motor in motors.ToArray())
                if (motor != null && motor.isActiveAndEnabled) motor.Simulate(deltaTime);
        }
    }
}
