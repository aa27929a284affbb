// Stand-in for the Unity engine's navigation (UnityEngine.AI) and the AI Navigation package
// (Unity.AI.Navigation). No navmesh: queries answer "no hit", agents do not walk (Warp moves them).
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }
    public enum NavMeshObstacleShape { Capsule, Box }
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public int GetCornersNonAlloc(Vector3[] results) => 0;
        public void ClearCorners() { corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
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
        public static float avoidancePredictionTime { get; set; } = 2f;
        public static int pathfindingIterationsPerFrame { get; set; } = 100;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) { hit = default; return false; }
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) { path?.ClearCorners(); return false; }
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask) { hit = default; return false; }
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask) { hit = default; return false; }
        public static NavMeshTriangulation CalculateTriangulation() => new NavMeshTriangulation { vertices = new Vector3[0], indices = new int[0], areas = new int[0] };
        public static int GetAreaFromName(string areaName) => areaName == "Walkable" ? 0 : areaName == "Not Walkable" ? 1 : areaName == "Jump" ? 2 : -1;
        public static int GetSettingsCount() => 1;
        public static void RemoveAllNavMeshData() { }
    }

    public sealed class NavMeshAgent : Behaviour
    {
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool isStopped { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity => Vector3.zero;
        public Vector3 nextPosition { get => transform.position; set { } }
        public Vector3 steeringTarget => destination;
        public Vector3 destination { get; set; }
        public bool hasPath => false;
        public bool pathPending => false;
        public bool isPathStale => false;
        public bool isOnNavMesh => false;
        public bool isOnOffMeshLink => false;
        public float remainingDistance => Vector3.Distance(transform.position, destination);
        [field: NonSerialized] public NavMeshPath path { get; set; } = new NavMeshPath();
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathInvalid;

        public bool SetDestination(Vector3 target) { destination = target; return true; }
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; destination = newPosition; return true; }
        public void ResetPath() { destination = transform.position; }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) { path?.ClearCorners(); return false; }
        public bool SetPath(NavMeshPath path) => false;
        public void Move(Vector3 offset) { transform.position += offset; }
        public void Stop() { isStopped = true; }
        public void Resume() { isStopped = false; }
        public void CompleteOffMeshLink() { }
        public bool SamplePathPosition(int areaMask, float maxDistance, out NavMeshHit hit) { hit = default; return false; }
        public bool Raycast(Vector3 targetPosition, out NavMeshHit hit) { hit = default; return false; }
        public bool FindClosestEdge(out NavMeshHit hit) { hit = default; return false; }
    }

    public sealed class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
        public float carvingMoveThreshold { get; set; } = 0.1f;
        public float carvingTimeToStationary { get; set; } = 0.5f;
        public Vector3 velocity { get; set; }
    }

}

namespace Unity.AI.Navigation
{
    using UnityEngine;
    using UnityEngine.AI;

    public enum CollectObjects { All, Volume, Children, MarkedWithModifier }

    public class NavMeshSurface : MonoBehaviour
    {
        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; } = CollectObjects.All;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public Vector3 center { get; set; } = new Vector3(0f, 2f, 0f);
        public LayerMask layerMask { get; set; } = -1;
        public NavMeshCollectGeometry useGeometry { get; set; } = NavMeshCollectGeometry.RenderMeshes;
        public int defaultArea { get; set; }
        public bool ignoreNavMeshAgent { get; set; } = true;
        public bool ignoreNavMeshObstacle { get; set; } = true;
        public bool overrideTileSize { get; set; }
        public int tileSize { get; set; } = 256;
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; } = 0.166f;
        public float minRegionArea { get; set; } = 2f;
        public bool buildHeightMesh { get; set; }
        public void BuildNavMesh() { }
        public static List<NavMeshSurface> activeSurfaces => new List<NavMeshSurface>(FindObjectsOfType<NavMeshSurface>());

        public void AddData() { }
        public void RemoveData() { }
    }

    public class NavMeshModifierVolume : MonoBehaviour
    {
        public Vector3 size { get; set; } = new Vector3(4f, 3f, 4f);
        public Vector3 center { get; set; } = new Vector3(0f, 1f, 0f);
        public int area { get; set; }
        public bool AffectsAgentType(int agentTypeID) => true;
    }

}
