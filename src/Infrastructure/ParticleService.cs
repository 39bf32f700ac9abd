/*
 * Plays one-shot particle bursts: a partition plus an index picks one system from the dictionary
 * passed in at construction, and that system is moved to the given pose and emits the given count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Code.Infrastructure.Particles
{
    public enum ParticlePartition
    {
        HitParticles
    }

    public readonly record struct ParticlePartitionIDPair(ParticlePartition Partition, int Id);

    public interface IParticleService
    {
        void EmitOneShot(ParticlePartitionIDPair particle, int count, Vector3 position, Quaternion rotation);
    }

    /// <summary>
    /// Emits bursts from the particle systems of each partition, picked by their index.
    /// </summary>
    public class ParticleService : IParticleService
    {
        private readonly IReadOnlyDictionary<ParticlePartition, ParticleSystem[]> _partitions;

        public ParticleService(IReadOnlyDictionary<ParticlePartition, ParticleSystem[]> partitions)
        {
            _partitions = partitions;
        }

        public void EmitOneShot(ParticlePartitionIDPair particle, int count, Vector3 position, Quaternion rotation)
        {
            // An unknown partition throws KeyNotFoundException, and an index outside the array
            // throws IndexOutOfRangeException.
            var system = _partitions[particle.Partition][particle.Id];
            system.transform.SetPositionAndRotation(position, rotation);
            system.Emit(count);
        }
    }
}
