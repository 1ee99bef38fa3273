// Stand-in for Unity's physics queries: sphere colliders on layers, overlap tests by distance.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Collide }

    public class Collider : Component
    {
        internal virtual float Reach => 0f;

        /// <summary>Colliders on active objects.</summary>
        internal static Collider[] Live() => Object.FindObjectsOfType<Collider>();
    }

    public sealed class SphereCollider : Collider
    {
        [SerializeField] private float m_Radius = 0.5f;
        /// <summary>
        /// The sphere sits at the transform position with its radius unscaled. Unity also applies
        /// the collider's center and the transform's scale.
        /// </summary>
        internal override float Reach => m_Radius;
    }

    public static class LayerMask
    {
        /// <summary>
        /// Layer numbers come from this fixed list rather than from the project's settings, as they
        /// do in Unity.
        /// </summary>
        private static readonly string[] Layers = { "Default", "character", "character_net", "character_ghost" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | 1 << layer);
    }

    public static class Physics
    {
        /// <summary>
        /// queryTriggerInteraction is ignored in this stub.
        /// </summary>
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(results, layerMask, c => Vector3.Distance(c.transform.position, position) <= radius + c.Reach);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Fill(results, layerMask, c => DistanceToSegment(c.transform.position, point0, point1) <= radius + c.Reach);

        internal static float DistanceToSegment(Vector3 point, Vector3 start, Vector3 end)
        {
            Vector3 segment = end - start;
            float t = segment.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(point - start, segment) / segment.sqrMagnitude) : 0f;
            return Vector3.Distance(point, start + segment * t);
        }

        private static int Fill(Collider[] results, int layerMask, Func<Collider, bool> touches)
        {
            int count = 0;
            foreach (Collider collider in Collider.Live())
            {
                if (count == results.Length) break;
                if ((layerMask & 1 << collider.gameObject.layer) != 0 && touches(collider)) results[count++] = collider;
            }
            return count;
        }
    }
}
