// Stand-in for the Unity engine's navigation (UnityEngine.AI) and the AI Navigation package
// (Unity.AI.Navigation). Nothing is baked: the navmesh is the ground, the top of a solid collider on the Default,
// Room, Colliders, MiscLevelGeometry or Terrain layer found by downward rays (under a point, else the nearest above
// it). A path is the straight line between its two ends on the ground, complete when nothing blocks it at knee
// height, else partial up to the block. Each frame after Update, every enabled agent walks toward its path's end at
// its speed over the ground (up steps to knee height, drops of up to 2 m) and stops within stoppingDistance or where
// the ground ends.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum ObstacleAvoidanceType { LowQualityObstacleAvoidance, HighQualityObstacleAvoidance }
    public enum NavMeshObstacleShape { Box }
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
        public int[] areas;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // Walkable layers (not players, enemies, props or triggers), the knee height (the highest step) and how
        // far above a point the ground is looked for.
        internal const int Ground = 1 | 1 << 8 | 1 << 11 | 1 << 24 | 1 << 25;
        internal const float Knee = 0.7f, Lift = 2f;

        internal static bool Down(Vector3 from, float length, out RaycastHit hit) =>
            Physics.Raycast(from, Vector3.down, out hit, length, Ground, QueryTriggerInteraction.Ignore);

        // The ground on the vertical through the point: the first below Lift above it, else the lowest of the ground
        // up to maxDistance above it (the ray's hits come nearest first).
        static bool Vertical(Vector3 at, float maxDistance, out Vector3 ground)
        {
            float lift = Mathf.Min(maxDistance, Lift);
            ground = at;
            if (Down(at + Vector3.up * lift, lift + maxDistance, out var g)) { ground = g.point; return true; }
            var above = Physics.RaycastAll(at + Vector3.up * maxDistance, Vector3.down, maxDistance, Ground, QueryTriggerInteraction.Ignore);
            if (above.Length > 0) ground = above[above.Length - 1].point;
            return above.Length > 0;
        }

        // The ground on the vertical through the point, else through rings of eight points at half and all of
        // maxDistance around it: the nearest of the first ring that has one within maxDistance.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.MaxValue;
            for (int k = 0; k <= 2 && best > maxDistance; k++)
                for (int i = 0; i < (k == 0 ? 1 : 8); i++)
                {
                    var at = sourcePosition + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * (maxDistance * k / 2f);
                    if (!Vertical(at, maxDistance, out var g)) continue;
                    float d = Vector3.Distance(g, sourcePosition);
                    if (d <= maxDistance && d < best) { best = d; hit = new NavMeshHit { position = g }; }
                }
            return best <= maxDistance;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            if (!SamplePosition(sourcePosition, out var a, Lift, areaMask) || !SamplePosition(targetPosition, out var b, Lift, areaMask)) return false;
            Vector3 from = a.position, to = b.position, knee = Vector3.up * Knee;
            float length = Vector3.Distance(from, to);
            bool blocked = Physics.Raycast(from + knee, to - from, out var block, length, Ground, QueryTriggerInteraction.Ignore);
            // A partial path ends on the ground half a metre short of the block.
            if (blocked)
            {
                to = Vector3.Lerp(from, to, Mathf.Max(0f, block.distance - 0.5f) / length);
                if (SamplePosition(to, out b, Lift, areaMask)) to = b.position;
            }
            path.corners = new[] { from, to };
            path.status = blocked ? NavMeshPathStatus.PathPartial : NavMeshPathStatus.PathComplete;
            return true;
        }
        public static NavMeshTriangulation CalculateTriangulation() => new NavMeshTriangulation { vertices = new Vector3[0], indices = new int[0], areas = new int[0] };
    }

    public sealed class NavMeshAgent : Behaviour
    {
        // Every agent made (stepped by EngineLoop each frame; destroyed ones are dropped).
        static readonly List<NavMeshAgent> s_all = new List<NavMeshAgent>();
        public NavMeshAgent() => s_all.Add(this);
        Vector3[] m_corners;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public Vector3 velocity { get; private set; }
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.Down(transform.position + Vector3.up * NavMesh.Knee, 2f * NavMesh.Knee, out _);
        public NavMeshPathStatus pathStatus { get; private set; } = NavMeshPathStatus.PathInvalid;

        public bool SetDestination(Vector3 target)
        {
            var path = new NavMeshPath();
            if (!CalculatePath(target, path)) return false;
            m_corners = path.corners;
            pathStatus = path.status;
            return true;
        }
        // Onto the ground near the point (the transform moves too); the path is dropped.
        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out var hit, NavMesh.Lift, NavMesh.AllAreas)) return false;
            transform.position = hit.position;
            ResetPath();
            return true;
        }
        public void ResetPath() { m_corners = null; velocity = Vector3.zero; }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(transform.position, targetPosition, NavMesh.AllAreas, path);

        // The stand-in's own frame step (EngineLoop calls it after Update).
        internal static void StepAll()
        {
            s_all.RemoveAll(a => a.m_destroyed);
            foreach (var a in s_all.ToArray())
                if (a.isActiveAndEnabled) a.Step(Time.deltaTime);
        }

        // One step toward the path's end, onto the ground found by one downward ray; none there ends the path.
        void Step(float dt)
        {
            velocity = Vector3.zero;
            if (m_corners == null || isStopped || dt <= 0f) return;
            Vector3 pos = transform.position, to = m_corners[m_corners.Length - 1] - pos;
            to.y = 0f;
            float move = Mathf.Min(speed * dt, to.magnitude - stoppingDistance);
            if (move <= 1e-4f) return;
            var next = pos + to.normalized * move;
            if (!NavMesh.Down(next + Vector3.up * NavMesh.Knee, NavMesh.Knee + NavMesh.Lift, out var ground)) { m_corners = null; pathStatus = NavMeshPathStatus.PathPartial; return; }
            next.y = ground.point.y;
            velocity = (next - pos) / dt;
            if (updateRotation) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), angularSpeed * dt);
            if (updatePosition) transform.position = next;
        }
    }

    public sealed class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
    }

}

namespace Unity.AI.Navigation
{
    using UnityEngine;
    using UnityEngine.AI;

    public enum CollectObjects { All, Children }

    public class NavMeshSurface : MonoBehaviour
    {
        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; } = CollectObjects.All;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public Vector3 center { get; set; } = new Vector3(0f, 2f, 0f);
        public LayerMask layerMask { get; set; } = -1;
        public NavMeshCollectGeometry useGeometry { get; set; } = NavMeshCollectGeometry.RenderMeshes;
        public int defaultArea { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; } = 0.166f;
        public void BuildNavMesh() { }

    }

    public class NavMeshModifierVolume : MonoBehaviour
    {
        public Vector3 size { get; set; } = new Vector3(4f, 3f, 4f);
        public Vector3 center { get; set; } = new Vector3(0f, 1f, 0f);
        public int area { get; set; }
    }

}
