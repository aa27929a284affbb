// Stand-in for the Unity engine's navigation (UnityEngine.AI) and the AI Navigation package
// (Unity.AI.Navigation). No navmesh: queries answer "no hit", agents do not walk (Warp moves them).
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathInvalid }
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
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) { hit = default; return false; }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) { path?.ClearCorners(); return false; }
        public static NavMeshTriangulation CalculateTriangulation() => new NavMeshTriangulation { vertices = new Vector3[0], indices = new int[0], areas = new int[0] };
    }

    public sealed class NavMeshAgent : Behaviour
    {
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
        public Vector3 velocity { get; set; }
        public Vector3 destination { get; set; }
        public bool isOnNavMesh => false;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathInvalid;

        public bool SetDestination(Vector3 target) { destination = target; return true; }
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; destination = newPosition; return true; }
        public void ResetPath() { destination = transform.position; }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) { path?.ClearCorners(); return false; }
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
