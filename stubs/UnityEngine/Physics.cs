// Stand-in for UnityEngine's physics and lighting (Collider, SphereCollider, Rigidbody, Physics,
// Light, RenderSettings, LightProbes, SphericalHarmonicsL2). Colliders are spheres; queries
// ignore layer masks and triggers. A scene without probes answers the ambient probe, as in Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        /// <summary>The nearest Rigidbody up the hierarchy.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    public class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public Vector3 worldCenterOfMass => transform.position;
    }

    public static class Physics
    {
        private static IEnumerable<(SphereCollider c, Vector3 at)> Spheres() =>
            Object.Live.OfType<SphereCollider>().Where(c => c.gameObject.activeInHierarchy)
                .Select(c => (c, c.transform.position + c.transform.rotation * c.center));

        public static Collider[] OverlapSphere(Vector3 p, float radius, int layerMask, QueryTriggerInteraction q) =>
            Spheres().Where(s => (s.at - p).magnitude <= radius + s.c.radius).Select(s => (Collider)s.c).ToArray();

        /// <summary>True when the ray meets a sphere within maxDistance; a sphere holding the origin is not hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 d = direction.normalized;
            foreach (var (c, at) in Spheres())
            {
                Vector3 m = origin - at;
                float b = Vector3.Dot(m, d), k = m.sqrMagnitude - c.radius * c.radius, disc = b * b - k;
                if (k <= 0f || disc < 0f) continue;
                float t = -b - MathF.Sqrt(disc);
                if (t >= 0f && t <= maxDistance) return true;
            }
            return false;
        }
    }

    public enum LightType { Spot, Directional, Point, Area }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f, range = 10f;
        public Color color = Color.white;
    }

    public static class RenderSettings
    {
        /// <summary>Unity's default ambient colour.</summary>
        public static Color ambientLight = new(0.212f, 0.227f, 0.259f);
        public static float ambientIntensity = 1f;
        public static Rendering.SphericalHarmonicsL2 ambientProbe;
    }

    public static class LightProbes
    {
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out Rendering.SphericalHarmonicsL2 probe)
            => probe = RenderSettings.ambientProbe;
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Nothing here bakes lighting, so every coefficient (rgb 0..2, 0..8) is 0.</summary>
    public struct SphericalHarmonicsL2
    {
        public float this[int rgb, int coefficient] => 0f;
    }
}
