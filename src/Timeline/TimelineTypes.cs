/*
 * Timeline enums for event kinds and modes, and the hitbox visual drawn for a frame: a box
 * transform matrix with its colour.
 */
using UnityEngine;

namespace Code.OfficeGame.BattleMode.Timeline
{
    public enum TimelineEventType
    {
        ActionCompleted,
        HitLanded,
        EntityDied,
        Staggered
    }

    public enum TimelineMode
    {
        Idle,
        Scrubbing,
        Deciding,
        PreviewPlaying,
        BattlePlaying
    }

    public struct FrameHitboxVisual
    {
        public Matrix4x4 Matrix;
        public Color Color;
    }
}
