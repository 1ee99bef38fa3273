/*
 * Decorates a staff item prefab with a glowing head themed to its element. Attach finds the
 * attach/default orb and builds one inactive root at the orb's head point. It tints the orb, adds
 * particle emitters, arc visuals and a small point light chosen by theme, and only then switches
 * the root on. Source materials come from vanilla particle prefabs through Jotunn's PrefabManager
 * and are restyled through VfxStyler. A missing source is logged, and each cosmetic whose styled
 * material comes back empty is skipped. CreateEmitter gives the theme builders a shared looping,
 * local-space base that they then adjust, and one shard mesh is built lazily and shared through a
 * static field.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace StaffsOfFracturing.VFX
{
    internal static class StaffHeadVfx
    {
        /// <summary>
        /// Name of the container child; finding it under attach is how Attach recognizes a prefab
        /// it has already decorated.
        /// </summary>
        private const string RootName = "SOF_StaffHeadVfx";
        /// <summary>
        /// Head point in the orb's local space; Attach converts it into attach space so the effects
        /// sit over the orb whatever the orb's own offset.
        /// </summary>
        private static readonly Vector3 HeadCenter = new Vector3(0.065f, 1.7f, 0f);
        private static readonly Color ElectricColor = new Color(0.56f, 0.8f, 1f, 1f);
        /// <summary>
        /// Built on first use by GetSharpParticleMesh and reused by every blood-shard renderer
        /// after that.
        /// </summary>
        private static Mesh sharpParticleMesh;

        /// <summary>
        /// A second call on the same prefab finds the existing root and returns, so it adds nothing
        /// twice. A theme with no case below still gets an empty, active root.
        /// </summary>
        internal static void Attach(GameObject itemPrefab, ElementTheme theme)
        {
            // Returns when there is no prefab or the graphics device type is Null, as in a process
            // running without rendering, so no materials or lights are created there.
            if (!itemPrefab || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return;
            }

            Transform attach = itemPrefab.transform.Find("attach");
            Transform orb = attach ? attach.Find("default") : null;
            if (!attach || !orb)
            {
                Jotunn.Logger.LogWarning("Staff-head cosmetics skipped for '" + itemPrefab.name + "': attach/default was not found.");
                return;
            }

            if (attach.Find(RootName))
            {
                return;
            }

            GameObject root = CreateChild(attach, RootName);
            // The root stays inactive while it is filled, so emitters set to play on awake start
            // only after their settings are complete, when the final SetActive(true) activates
            // them.
            root.SetActive(false);
            // Maps HeadCenter from orb space through world space into attach space. If the orb sat
            // at attach's origin, unrotated and unscaled, the result would be (0.065, 1.7, 0).
            root.transform.localPosition = attach.InverseTransformPoint(orb.TransformPoint(HeadCenter));

            switch (theme)
            {
                case ElementTheme.Lightning:
                    StaffHeadMaterial.Apply(orb, ElectricColor, 0.65f);
                    BuildElectric(root.transform);
                    AddLight(root.transform, ElectricColor, 0.45f, 0.45f);
                    break;
                case ElementTheme.Poison:
                    StaffHeadMaterial.Apply(orb, VfxStyler.Poison, 0.35f);
                    BuildHaze(root.transform);
                    AddLight(root.transform, VfxStyler.Poison, 0.25f, 0.35f);
                    break;
                case ElementTheme.Blood:
                    StaffHeadMaterial.Apply(orb, VfxStyler.Blood, 0.25f);
                    BuildBlood(root.transform);
                    AddLight(root.transform, VfxStyler.Blood, 0.18f, 0.3f);
                    break;
            }
            root.SetActive(true);
        }

        private static void BuildElectric(Transform parent)
        {
            // One source material feeds both the sparks and the arc visuals; the two styled copies
            // differ only in the final bool passed to CreateCosmeticMaterial.
            Material sparkMaterial = FindParticleMaterial("AtgeirHimminAfl", "attach/equiped/Sparcs");
            Material central = VfxStyler.CreateCosmeticMaterial(sparkMaterial, ElectricColor, 1.7f, false);
            if (central)
            {
                // At 18 sparks a second, each living 0.08 to 0.2 s, about 3.6 are alive at once,
                // well under the cap of 8.
                CreateEmitter(parent, "SOF_HeadSparks", central, 0.09f, 18f, 8, 0.08f, 0.2f,
                    0.006f, 0.018f, 0.06f, 0.18f, 0.8f);
            }

            Material crackleMaterial = VfxStyler.CreateCosmeticMaterial(sparkMaterial, ElectricColor, 1.7f, true);
            if (crackleMaterial)
            {
                // StaffHeadArcVisuals goes on the root itself rather than on a child, so it
                // becomes active together with the root.
                parent.gameObject.AddComponent<StaffHeadArcVisuals>().Initialize(crackleMaterial);
            }
        }

        private static void BuildHaze(Transform parent)
        {
            // An empty path makes FindParticleMaterial search the whole poisoncloud prefab from
            // its root.
            Material material = VfxStyler.CreateCosmeticMaterial(FindParticleMaterial("poisoncloud", string.Empty), VfxStyler.Poison, 0.55f, false);
            if (!material)
            {
                return;
            }
            // At 7 per second with lifetimes up to 0.95 s, about 6.65 puffs exist at once, against
            // a cap of 12.
            var main = CreateEmitter(parent, "SOF_HeadPoisonHaze", material, 0.065f, 7f, 12,
                0.65f, 0.95f, 0.055f, 0.100f, 0.018f, 0.035f, 0.2f);
            // Drift runs along the root's local y and z axes, so the haze keeps its direction
            // relative to the staff as the staff turns.
            var velocity = main.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            velocity.y = 0.012f;
            velocity.z = 0.012f;
        }

        private static void BuildBlood(Transform parent)
        {
            Material sparkMaterial = FindParticleMaterial("AtgeirHimminAfl", "attach/equiped/Sparcs");
            Material dripMaterial = VfxStyler.CreateCosmeticMaterial(sparkMaterial, VfxStyler.Blood, 0.65f, true);
            if (dripMaterial)
            {
                // Start speed is 0 for the drips; their motion comes only from the velocity module
                // below.
                ParticleSystem drips = CreateEmitter(parent, "SOF_HeadBloodDrips", dripMaterial,
                    0.05f, 4f, 4, 0.22f, 0.42f, 0.008f, 0.016f, 0f, 0f, 0.7f);
                var dripVelocity = drips.velocityOverLifetime;
                dripVelocity.enabled = true;
                // World space makes the -0.16 pull point downward in the world, whichever way the
                // staff is held.
                dripVelocity.space = ParticleSystemSimulationSpace.World;
                dripVelocity.y = -0.16f;
                ParticleSystemRenderer dripRenderer = drips.GetComponent<ParticleSystemRenderer>();
                dripRenderer.renderMode = ParticleSystemRenderMode.Stretch;
                dripRenderer.lengthScale = 1.8f;
                // With velocityScale and cameraVelocityScale at 0, each drip's stretch comes only
                // from lengthScale, 1.8 times its size, and not from its speed.
                dripRenderer.velocityScale = 0f;
                dripRenderer.cameraVelocityScale = 0f;
            }

            // A second call with the same arguments as the drip material, so shards and drips each
            // get their own styled result.
            Material shardMaterial = VfxStyler.CreateCosmeticMaterial(sparkMaterial, VfxStyler.Blood, 0.65f, true);
            if (!shardMaterial)
            {
                return;
            }
            var shards = CreateEmitter(parent, "SOF_HeadFloatingBloodShards", shardMaterial,
                0.100f, 3f, 7, 1.0f, 1.6f, 0.040f, 0.065f, 0.007f, 0.02f, 0.8f);
            var main = shards.main;
            // Each shard starts at a random angle between -π and π radians on every axis,
            // spreading the shards across all orientations.
            main.startRotation3D = true;
            main.startRotationX = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
            main.startRotationY = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
            // Per-axis spin rates, in radians per second through the scripting API, differ on each
            // axis so the shards tumble unevenly.
            var rotation = shards.rotationOverLifetime;
            rotation.enabled = true;
            rotation.separateAxes = true;
            rotation.x = 0.35f;
            rotation.y = 0.5f;
            rotation.z = 0.25f;

            ParticleSystemRenderer renderer = shards.GetComponent<ParticleSystemRenderer>();
            // Mesh mode with local alignment draws the shared shard mesh turned by each particle's
            // own 3D rotation, instead of facing the camera.
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.alignment = ParticleSystemRenderSpace.Local;
            renderer.mesh = GetSharpParticleMesh();
        }

        /// <summary>
        /// Adds a new child emitter and returns it so callers can adjust it further. The arguments
        /// are a sphere radius, an emission rate per second and a particle cap, then min/max ranges
        /// for lifetime, size and speed, and finally the peak alpha.
        /// </summary>
        private static ParticleSystem CreateEmitter(Transform parent, string name, Material material,
            float radius, float rate, int maximum, float minLifetime, float maxLifetime,
            float minSize, float maxSize, float minSpeed, float maxSpeed, float opacity)
        {
            var system = CreateChild(parent, name).AddComponent<ParticleSystem>();
            // A freshly added ParticleSystem may already be playing, and Unity rejects duration
            // changes while it plays, so it is stopped and cleared first.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.duration = 2f;
            main.loop = true;
            main.playOnAwake = true;
            main.prewarm = false;
            main.stopAction = ParticleSystemStopAction.None;
            // Pausing when culled stops the simulation while the staff head is out of view.
            main.cullingMode = ParticleSystemCullingMode.Pause;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // Hierarchy scaling lets the effect grow or shrink with the scale of the item's
            // transforms.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.maxParticles = maximum;
            main.startLifetime = new ParticleSystem.MinMaxCurve(minLifetime, maxLifetime);
            main.startSize = new ParticleSystem.MinMaxCurve(minSize, maxSize);
            main.startSpeed = new ParticleSystem.MinMaxCurve(minSpeed, maxSpeed);
            main.startColor = Color.white;
            main.gravityModifier = 0f;

            var emission = system.emission;
            emission.enabled = true;
            emission.rateOverTime = rate;
            emission.rateOverDistance = 0f;

            var shape = system.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;

            var color = system.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in from 0 to the peak by 15% of a particle's life, holds there until
            // 55%, then fades back to 0. With opacity 0.8, a particle at half its life is drawn at
            // 0.8.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(opacity, 0.15f),
                        new GradientAlphaKey(opacity, 0.55f), new GradientAlphaKey(0f, 1f) });
            color.color = new ParticleSystem.MinMaxGradient(gradient);

            var renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.SetActiveVertexStreams(new List<ParticleSystemVertexStream>
            {
                ParticleSystemVertexStream.Position,
                ParticleSystemVertexStream.Normal,
                ParticleSystemVertexStream.Color,
                ParticleSystemVertexStream.UV
            });
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return system;
        }

        /// <summary>
        /// Returns the first material that has a shader, taken from any particle renderer under the
        /// named prefab or its child at path; inactive renderers count too. An empty path searches
        /// from the prefab root.
        /// </summary>
        private static Material FindParticleMaterial(string prefabName, string path)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(prefabName);
            Transform sourceTransform = source
                ? (string.IsNullOrEmpty(path) ? source.transform : source.transform.Find(path))
                : null;
            if (sourceTransform)
            {
                foreach (ParticleSystemRenderer renderer in sourceTransform.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    foreach (Material candidate in renderer.sharedMaterials)
                    {
                        if (candidate && candidate.shader)
                        {
                            return candidate;
                        }
                    }
                }
            }
            // Reached when the prefab, the path or a usable material is missing; callers receive
            // null.
            Jotunn.Logger.LogWarning("Staff-head material '" + prefabName + "/" + path + "' unavailable; that cosmetic is skipped.");
            return null;
        }

        private static GameObject CreateChild(Transform parent, string name)
        {
            // The child takes its parent's layer. Passing false to SetParent places it at the
            // parent's local origin, with identity rotation and unit scale.
            var child = new GameObject(name) { layer = parent.gameObject.layer };
            child.transform.SetParent(parent, false);
            return child;
        }

        private static void AddLight(Transform parent, Color color, float intensity, float range)
        {
            Light light = CreateChild(parent, "SOF_HeadLight").AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.intensity = intensity;
            light.range = range;
            // Shadows are off, so the small head light adds no shadow rendering.
            light.shadows = LightShadows.None;
        }

        /// <summary>
        /// Builds a double pyramid on first use, with apexes at y = ±0.5 and four equator points at
        /// x = ±0.12 and z = ±0.09. The shard is therefore 1 unit long and under a quarter as wide.
        /// </summary>
        private static Mesh GetSharpParticleMesh()
        {
            if (sharpParticleMesh)
            {
                return sharpParticleMesh;
            }

            var mesh = new Mesh();
            mesh.name = "SOF_DecorativeBloodShard";
            mesh.vertices = new[]
            {
                new Vector3(0f, 0.5f, 0f),
                new Vector3(0f, -0.5f, 0f),
                new Vector3(-0.12f, 0f, 0f),
                new Vector3(0f, 0f, 0.09f),
                new Vector3(0.12f, 0f, 0f),
                new Vector3(0f, 0f, -0.09f)
            };
            mesh.triangles = new[]
            {
                0, 2, 3, 0, 3, 4, 0, 4, 5, 0, 5, 2,
                1, 3, 2, 1, 4, 3, 1, 5, 4, 1, 2, 5
            };
            mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white, Color.white, Color.white };
            mesh.uv = new[]
            {
                Vector2.up,
                Vector2.zero,
                Vector2.zero,
                Vector2.right,
                Vector2.one,
                Vector2.up
            };
            sharpParticleMesh = mesh;
            // Normals are derived from the triangles; because the six vertices are shared between
            // faces, they are averaged across adjacent faces rather than flat.
            sharpParticleMesh.RecalculateNormals();
            sharpParticleMesh.RecalculateBounds();
            return sharpParticleMesh;
        }
    }
}
