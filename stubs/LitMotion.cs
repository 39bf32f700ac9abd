// Stand-in for the LitMotion tweening library: float motions eased over time and advanced by
// UnityEngine.PlayerLoop.Step.
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace LitMotion
{
    public enum Ease
    {
        Linear,
        OutCubic,
        InBack
    }

    // Both schedulers advance by the step's delta: the host has no time scale.
    public sealed class MotionScheduler
    {
        public static readonly MotionScheduler Update = new MotionScheduler();
        public static readonly MotionScheduler UpdateIgnoreTimeScale = new MotionScheduler();
    }

    public static class LMotion
    {
        private static readonly List<Motion> Running = new List<Motion>();

        public static MotionBuilder Create(float from, float to, float duration) => new MotionBuilder(from, to, duration, Ease.Linear);

        internal static MotionHandle Start(MotionBuilder settings, Action<float> action)
        {
            var motion = new Motion { Settings = settings, Action = action };
            action(settings.From);
            Running.Add(motion);
            return new MotionHandle(motion);
        }

        internal static void End(Motion motion, bool canceled)
        {
            Running.Remove(motion);
            motion.Ended = true;
            motion.OnEnd?.Invoke(canceled);
        }

        internal static void Update(float deltaTime)
        {
            foreach (var motion in Running.ToArray())
            {
                var s = motion.Settings;
                motion.Elapsed += deltaTime;
                var t = s.Duration > 0f ? Math.Min(1f, motion.Elapsed / s.Duration) : 1f;
                const float c1 = 1.70158f;
                var eased = s.Ease == Ease.OutCubic ? 1f - (1f - t) * (1f - t) * (1f - t)
                    : s.Ease == Ease.InBack ? (c1 + 1f) * t * t * t - c1 * t * t
                    : t;
                motion.Action(t >= 1f ? s.To : s.From + (s.To - s.From) * eased);
                if (t >= 1f) End(motion, false);
            }
        }

        internal sealed class Motion
        {
            public MotionBuilder Settings;
            public Action<float> Action;
            public float Elapsed;
            public bool Ended;
            public Action<bool> OnEnd;
        }
    }

    public readonly struct MotionBuilder
    {
        internal readonly float From;
        internal readonly float To;
        internal readonly float Duration;
        internal readonly Ease Ease;

        internal MotionBuilder(float from, float to, float duration, Ease ease)
        {
            (From, To, Duration, Ease) = (from, to, duration, ease);
        }

        public MotionBuilder WithEase(Ease ease) => new MotionBuilder(From, To, Duration, ease);
        /// <summary>
        /// The scheduler is dropped in this stub, unlike LitMotion, where it picks the player-loop
        /// timing and clock that the motion advances on.
        /// </summary>
        public MotionBuilder WithScheduler(MotionScheduler scheduler) => this;

        // The action gets the start value at once, then one eased value per PlayerLoop.Step.
        public MotionHandle Bind(Action<float> action) => LMotion.Start(this, action);
    }

    public readonly struct MotionHandle
    {
        internal readonly LMotion.Motion Motion;

        internal MotionHandle(LMotion.Motion motion)
        {
            Motion = motion;
        }

        public bool IsActive() => Motion != null && !Motion.Ended;

        public void Cancel()
        {
            if (IsActive()) LMotion.End(Motion, true);
        }

        public void Complete()
        {
            if (!IsActive()) return;
            Motion.Action(Motion.Settings.To);
            LMotion.End(Motion, false);
        }
    }

    public static class MotionHandleExtensions
    {
        // Ends with the motion; a cancelled motion or token ends it as cancelled, and cancelling
        // the token cancels the motion.
        public static UniTask ToUniTask(this MotionHandle handle, CancellationToken cancellationToken = default)
        {
            if (!handle.IsActive()) return UniTask.CompletedTask;
            var promise = new Promise();
            var registration = default(CancellationTokenRegistration);
            handle.Motion.OnEnd += canceled =>
            {
                registration.Dispose();
                if (canceled) promise.SetCanceled();
                else promise.SetResult();
            };
            registration = cancellationToken.Register(handle.Cancel);
            return new UniTask(promise);
        }
    }
}

namespace LitMotion.Extensions
{
    public static class LitMotionRectTransformExtensions
    {
        public static MotionHandle BindToAnchoredPositionY(this MotionBuilder builder, RectTransform transform) =>
            builder.Bind(y => transform.anchoredPosition = new Vector2(transform.anchoredPosition.x, y));
    }
}
