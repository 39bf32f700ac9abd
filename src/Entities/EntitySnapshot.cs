/*
 * Records one entity's motor state, health and bone poses, and puts them back in one of two ways.
 * ApplyVisualOnly only poses the transforms for display. RestoreForSimulation also resets the
 * motor's position, rotation and velocity and the health, so simulation can resume from that
 * frame. Bones are matched by index, so every call for one snapshot needs the same bones array in
 * the same order.
 */
using Code.OfficeGame.BattleMode;
using Code.OfficeGame.BattleMode.Health;
using UnityEngine;

namespace Code.Game.Entities
{
    /// <summary>
    /// What a rebake starts from: the motor's position, rotation and velocity, the health and the
    /// local pose of every bone.
    /// </summary>
    public struct EntitySnapshot
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Velocity;
        public HealthData CurrentHealth;
        public Vector3[] BonePositions;
        public Quaternion[] BoneRotations;

        /// <summary>
        /// Fresh arrays are made for each snapshot, so bones that move later leave it unchanged; an
        /// empty bones array gives empty arrays.
        /// </summary>
        public static EntitySnapshot GetSnapshot(EntityProperties entity, Transform[] bones)
        {
            var motor = entity.KinematicCharacterMotor;
            var snapshot = new EntitySnapshot
            {
                Position = motor.TransientPosition,
                Rotation = motor.TransientRotation,
                Velocity = motor.BaseVelocity,
                CurrentHealth = entity.EntityHealth.Health,
                BonePositions = new Vector3[bones.Length],
                BoneRotations = new Quaternion[bones.Length]
            };
            for (int i = 0; i < bones.Length; i++)
            {
                snapshot.BonePositions[i] = bones[i].localPosition;
                snapshot.BoneRotations[i] = bones[i].localRotation;
            }
            return snapshot;
        }

        /// <summary>
        /// Shows the frame: the body and its bones are posed, the motor and health stay as they are.
        /// </summary>
        public static void ApplyVisualOnly(EntityProperties entity, Transform[] bones, in EntitySnapshot snapshot)
        {
            // The motor's Transform is set directly rather than through SetPosition and
            // SetRotation, which the restore path uses.
            entity.KinematicCharacterMotor.Transform.SetPositionAndRotation(snapshot.Position, snapshot.Rotation);
            ApplyBones(bones, snapshot);
        }

        public static void RestoreForSimulation(EntityProperties entity, Transform[] bones, in EntitySnapshot snapshot)
        {
            var motor = entity.KinematicCharacterMotor;
            motor.SetPosition(snapshot.Position);
            motor.SetRotation(snapshot.Rotation);
            motor.BaseVelocity = snapshot.Velocity;
            entity.EntityHealth.Health = snapshot.CurrentHealth;
            ApplyBones(bones, snapshot);
        }

        private static void ApplyBones(Transform[] bones, in EntitySnapshot snapshot)
        {
            // The snapshot's arrays must be at least as long as bones, which holds when both come
            // from the same bones array.
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].localPosition = snapshot.BonePositions[i];
                bones[i].localRotation = snapshot.BoneRotations[i];
            }
        }
    }
}
