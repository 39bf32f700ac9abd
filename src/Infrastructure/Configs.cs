using System;
using System.Collections.Generic;
using UnityEngine;

namespace Code.Infrastructure.Utils
{
    /// <summary>
    /// The one config asset of a type, handed to whoever needs it.
    /// </summary>
    public class SingleConfig<T> where T : ScriptableObject
    {
        public SingleConfig(T config)
        {
            Config = config;
        }

        public T Config { get; }
    }

    /// <summary>
    /// All the config assets of a type.
    /// </summary>
    public class MultipleConfig<T> where T : ScriptableObject
    {
        public MultipleConfig(IEnumerable<T> configs)
        {
            Configs = new List<T>(configs);
        }

        public IReadOnlyList<T> Configs { get; }
    }

    public static class AnimatorExtensions
    {
        /// <summary>
        /// Puts the animator's transform back on its local origin, where root motion moved it from.
        /// </summary>
        public static void ResetAnimatorPosition(this Animator animator)
        {
            animator.transform.localPosition = Vector3.zero;
        }
    }
}

namespace Code.Infrastructure.Generators
{
    /// <summary>
    /// Names where a config asset type is kept, and whether there are many of it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigAttribute : Attribute
    {
        public ConfigAttribute(string path, bool multiple = false, bool required = false)
        {
            Path = path;
            Multiple = multiple;
            Required = required;
        }

        public string Path { get; }
        public bool Multiple { get; }
        public bool Required { get; }
    }
}
