using System.Collections.Generic;
using Code.OfficeGame.BattleMode.Actions;
using Code.OfficeGame.BattleMode.Timeline;
using UnityEngine;

namespace Code.OfficeGame.BattleMode.HitBoxes
{
    public enum HitBoxPartType
    {
        Head,
        Torso,
        Arm,
        Leg
    }

    /// <summary>
    /// One hit: who struck whom and where, its damage, and the action the defender is forced into
    /// if it survives. Two hits are equal when all their values are.
    /// </summary>
    public record struct EntityAttackedData
    {
        public EntityId AttackerId;
        public EntityId DefenderId;
        public HitBoxPartType HitBoxPartType;
        public Vector3 HitWorldPosition;
        public EntityProperties Attacker;
        public EntityProperties Defender;
        public int Damage;
        public BattleActionDecisionResult ForcedDecisionResult;
        public BattleActionData ForcedActionData;
    }

    /// <summary>
    /// Draws the hitboxes of the frame on display, each a box of the given matrix and colour.
    /// </summary>
    public static class HitboxDrawer
    {
        private static readonly List<FrameHitboxVisual> Boxes = new();

        public static void Clear()
        {
            Boxes.Clear();
        }

        public static void DrawMatrix(Matrix4x4 matrix, Color color)
        {
            Boxes.Add(new FrameHitboxVisual { Matrix = matrix, Color = color });
        }
    }
}
