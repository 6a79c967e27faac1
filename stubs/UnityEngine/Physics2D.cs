// Stand-in for the Unity engine (UnityEngine): 2D colliders (circles and axis-aligned boxes) and the few Physics2D
// queries the game uses. No simulation. Not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // World shape from transform.position and lossyScale; rotation is ignored.
    public abstract class Collider2D : Behaviour
    {
        public Vector2 offset;

        internal Vector2 WorldCenter
        {
            get
            {
                var s = transform.lossyScale;
                return (Vector2)transform.position + new Vector2(offset.x * s.x, offset.y * s.y);
            }
        }

        // Stand-in only: whether the shape touches the circle.
        public abstract bool OverlapCircle(Vector2 center, float radius);

        // Stand-in only: the first point where the segment from→to enters the shape, its surface normal, and the
        // fraction of the segment travelled. A segment starting inside hits at once (fraction 0), its normal
        // opposite to the segment, as in Unity.
        public abstract bool Linecast(Vector2 from, Vector2 to, out Vector2 point, out Vector2 normal, out float fraction);

        protected static bool StartInside(Vector2 from, Vector2 to, out Vector2 point, out Vector2 normal, out float fraction)
        {
            point = from;
            normal = -(to - from).normalized;
            fraction = 0f;
            return true;
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius = 0.5f;

        internal float WorldRadius
        {
            get
            {
                var s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Abs(s.y));
            }
        }

        public override bool OverlapCircle(Vector2 center, float r)
        {
            float reach = WorldRadius + r;
            return (WorldCenter - center).sqrMagnitude <= reach * reach;
        }

        public override bool Linecast(Vector2 from, Vector2 to, out Vector2 point, out Vector2 normal, out float fraction)
        {
            Vector2 c = WorldCenter, d = to - from, f = from - c;
            float r = WorldRadius;
            float a = Vector2.Dot(d, d), b = 2f * Vector2.Dot(f, d), k = Vector2.Dot(f, f) - r * r;
            if (k <= 0f) return StartInside(from, to, out point, out normal, out fraction);
            point = normal = Vector2.zero;
            fraction = 0f;
            float disc = b * b - 4f * a * k;
            if (a == 0f || disc < 0f) return false;
            float t = (-b - (float)Math.Sqrt(disc)) / (2f * a);
            if (t < 0f || t > 1f) return false;
            point = from + d * t;
            normal = (point - c).normalized;
            fraction = t;
            return true;
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;

        void Bounds(out Vector2 min, out Vector2 max)
        {
            var s = transform.lossyScale;
            var half = new Vector2(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y)) / 2f;
            var c = WorldCenter;
            min = c - half;
            max = c + half;
        }

        public override bool OverlapCircle(Vector2 center, float radius)
        {
            Bounds(out var min, out var max);
            var closest = new Vector2(Mathf.Clamp(center.x, min.x, max.x), Mathf.Clamp(center.y, min.y, max.y));
            return (closest - center).sqrMagnitude <= radius * radius;
        }

        // Slab test against the axis-aligned box.
        public override bool Linecast(Vector2 from, Vector2 to, out Vector2 point, out Vector2 normal, out float fraction)
        {
            Bounds(out var min, out var max);
            if (from.x >= min.x && from.x <= max.x && from.y >= min.y && from.y <= max.y)
                return StartInside(from, to, out point, out normal, out fraction);
            point = normal = Vector2.zero;
            fraction = 0f;
            var d = to - from;
            float enter = 0f, exit = 1f;
            var enterNormal = Vector2.zero;
            for (int axis = 0; axis < 2; axis++)
            {
                float o = axis == 0 ? from.x : from.y, dir = axis == 0 ? d.x : d.y;
                float lo = axis == 0 ? min.x : min.y, hi = axis == 0 ? max.x : max.y;
                if (Math.Abs(dir) < 1e-12f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                // Entering through the face that looks against the direction of travel.
                float t1 = ((dir > 0f ? lo : hi) - o) / dir, t2 = ((dir > 0f ? hi : lo) - o) / dir;
                float side = dir > 0f ? -1f : 1f;
                var n = axis == 0 ? new Vector2(side, 0f) : new Vector2(0f, side);
                if (t1 > enter)
                {
                    enter = t1;
                    enterNormal = n;
                }
                exit = Math.Min(exit, t2);
                if (enter > exit) return false;
            }
            point = from + d * enter;
            normal = enterNormal;
            fraction = enter;
            return true;
        }
    }

    public static class Physics2D
    {
        static readonly HashSet<(Collider2D, Collider2D)> ignored = new HashSet<(Collider2D, Collider2D)>();

        static (Collider2D, Collider2D) Pair(Collider2D a, Collider2D b) => a.GetInstanceID() < b.GetInstanceID() ? (a, b) : (b, a);

        // Pairs the game's hit tests skip; unordered.
        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignored.Count > 4096) ignored.RemoveWhere(p => p.Item1 == null || p.Item2 == null);
            ignored.Add(Pair(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2) =>
            collider1 != null && collider2 != null && ignored.Contains(Pair(collider1, collider2));

        // Enabled colliders on active scene objects.
        static List<Collider2D> Live()
        {
            var live = new List<Collider2D>();
            // Every enabled collider on an active object counts here; Unity's OverlapCircleAll and
            // Linecast also filter by a layer mask, which by default leaves out colliders on the
            // Ignore Raycast layer.
            foreach (var c in Object.FindObjectsOfType<Collider2D>())
                if (c.isActiveAndEnabled) live.Add(c);
            return live;
        }

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius) =>
            Live().FindAll(c => c.OverlapCircle(point, radius)).ToArray();

        // Stand-in only: the nearest collider (among those the filter accepts) that the segment from→to hits.
        public static bool Linecast(Vector2 from, Vector2 to, Func<Collider2D, bool> filter, out Collider2D hit, out Vector2 point, out Vector2 normal)
        {
            hit = null;
            point = normal = Vector2.zero;
            float best = float.MaxValue;
            foreach (var c in Live())
            {
                if (filter != null && !filter(c)) continue;
                if (c.Linecast(from, to, out var p, out var n, out var f) && f < best)
                {
                    best = f;
                    hit = c;
                    point = p;
                    normal = n;
                }
            }
            return hit != null;
        }
    }
}
