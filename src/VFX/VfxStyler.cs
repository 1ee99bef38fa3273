/*
 * Recolors effects and icons in the three element colors. Material work copies each source
 * material, so shared assets keep their look, then writes the color into whichever common color
 * properties the shader has and sets emission where supported. With a Null graphics device, as in
 * headless runs, material and icon work is skipped. The remaining helpers multiply particle,
 * stretch-renderer and trail settings to shrink shrapnel effects or to keep their trails in
 * proportion after a speed change.
 */
using System;
using UnityEngine;
using Jotunn.Utils;

namespace StaffsOfFracturing.VFX;

internal static class VfxStyler
{
    internal static readonly Color Lightning = new(0.24f, 0.62f, 1f);
    internal static readonly Color Poison = new(0.24f, 0.95f, 0.30f);
    internal static readonly Color Blood = new(1f, 0.045f, 0.075f);

    /// <summary>
    /// Property IDs are cached once, so setting colors avoids string lookups on every call.
    /// </summary>
    private static readonly int ColorProperty = Shader.PropertyToID("_Color");
    private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
    private static readonly int TintColorProperty = Shader.PropertyToID("_TintColor");
    private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");

    internal static Material CreateCosmeticMaterial(Material source, Color color, float emissionStrength, bool untextured = false)
    {
        // Callers get null both here and on failure, so they must handle a missing material.
        if (!source || !source.shader || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            return null;
        }

        Material material = null;
        try
        {
            material = new Material(source) { name = source.name + "_SOF_Head" };
            ApplySupportedColors(material, color, emissionStrength);

            // Untextured copies swap the main texture for white under either property name, so the
            // surface shows only the tint.
            if (untextured)
            {
                if (material.HasProperty("_MainTex"))
                {
                    material.SetTexture("_MainTex", Texture2D.whiteTexture);
                }
                if (material.HasProperty("_BaseMap"))
                {
                    material.SetTexture("_BaseMap", Texture2D.whiteTexture);
                }
            }

            return material;
        }
        catch (Exception ex)
        {
            // A partly built copy is destroyed rather than left behind.
            if (material)
            {
                UnityEngine.Object.DestroyImmediate(material);
            }
            Jotunn.Logger.LogWarning($"Could not create staff-head material '{source.name}': {ex.Message}");
            return null;
        }
    }

    internal static void StyleHierarchy(GameObject root, Color color, float emissionStrength, bool tintParticles = true)
    {
        if (!root)
        {
            return;
        }

        // With tintParticles false, particle colors are kept while lights are still recolored.
        if (tintParticles)
        {
            foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particles.main;
                // Any existing gradient or random color is replaced by one constant color.
                main.startColor = new ParticleSystem.MinMaxGradient(color);
            }
        }

        foreach (Light light in root.GetComponentsInChildren<Light>(true))
        {
            light.color = color;
        }

        // Particles and lights are tinted even without a graphics device; only materials are
        // skipped.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            return;
        }

        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // The whole array is assigned back because sharedMaterials returns a copy. Each
            // renderer gets its own new materials, even where renderers shared a source.
            Material[] shared = renderer.sharedMaterials;
            var styled = new Material[shared.Length];

            for (int i = 0; i < shared.Length; i++)
            {
                Material source = shared[i];
                // Null or shaderless slots are kept as-is, so slot order and count match the
                // renderer's submeshes.
                if (!source || !source.shader)
                {
                    styled[i] = source;
                    continue;
                }

                try
                {
                    Material material = new Material(source) { name = source.name + "_SOF_" + ColorUtility.ToHtmlStringRGB(color) };
                    ApplySupportedColors(material, color, emissionStrength);
                    styled[i] = material;
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning($"Could not style material '{source.name}': {ex.Message}");
                    styled[i] = source;
                }
            }

            renderer.sharedMaterials = styled;
        }
    }

    // Multiply the perceived luminance into a saturated element color,
    // with a small floor for the darker edges.
    internal static Sprite CreateTintedIcon(Sprite source, Color tint)
    {
        if (!source || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            return source;
        }

        try
        {
            // Pixels are edited on the texture that DuplicateTexture returns. On any failure the
            // untouched source sprite is returned.
            Texture2D duplicate = AssetUtils.DuplicateTexture(source);
            if (!duplicate)
            {
                return source;
            }

            Color[] pixels = duplicate.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                Color original = pixels[i];
                // Mid-gray (0.5) gives a factor of 0.5 × 1.55 + 0.12 = 0.895. Black gives 0.12,
                // and luminance above about 0.568 clamps to full tint. The result sits 72% of the
                // way toward the tint, and the original alpha is kept.
                float luminance = original.r * 0.30f + original.g * 0.59f + original.b * 0.11f;
                Color colorized = tint * Mathf.Clamp01(luminance * 1.55f + 0.12f);
                pixels[i] = Color.Lerp(original, colorized, 0.72f).WithAlpha(original.a);
            }

            duplicate.SetPixels(pixels);
            // Mipmaps are rebuilt from the tinted pixels, so the icon is tinted at smaller sizes
            // too, and the texture stays readable.
            duplicate.Apply(true, false);
            duplicate.name = source.name + "_SOF_" + ColorUtility.ToHtmlStringRGB(tint);

            // The new sprite covers the whole texture with a centered pivot and keeps the source's
            // pixels per unit.
            return Sprite.Create(
                duplicate,
                new Rect(0, 0, duplicate.width, duplicate.height),
                new Vector2(0.5f, 0.5f),
                source.pixelsPerUnit);
        }
        catch (Exception ex)
        {
            Jotunn.Logger.LogWarning($"Could not create a tinted inventory icon: {ex.Message}");
            return source;
        }
    }

    /// <summary>
    /// Values multiply the current settings, so repeated calls compound: two calls with a size of 2
    /// give 4×.
    /// </summary>
    internal static void TuneParticles(GameObject root, float sizeMultiplier, float emissionMultiplier, float lifetimeMultiplier)
    {
        foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main;
            main.startSizeMultiplier *= sizeMultiplier;
            main.startLifetimeMultiplier *= lifetimeMultiplier;

            var emission = particles.emission;
            emission.rateOverTimeMultiplier *= emissionMultiplier;
        }
    }

    internal static void CompactShrapnelVisuals(GameObject root)
    {
        foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main;
            // Sprites with per-axis sizes get each axis scaled, so they keep their proportions.
            if (main.startSize3D)
            {
                main.startSizeXMultiplier *= 0.35f;
                main.startSizeYMultiplier *= 0.35f;
                main.startSizeZMultiplier *= 0.35f;
            }
            else
            {
                main.startSizeMultiplier *= 0.35f;
            }

            main.startLifetimeMultiplier *= 0.25f;
        }

        foreach (ParticleSystemRenderer renderer in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            // Only stretched billboards use these scales; other render modes are left unchanged.
            if (renderer.renderMode == ParticleSystemRenderMode.Stretch)
            {
                renderer.lengthScale *= 0.71428573f;
                renderer.velocityScale *= 0.25f;
                renderer.cameraVelocityScale *= 0.25f;
            }
        }

        foreach (TrailRenderer trail in root.GetComponentsInChildren<TrailRenderer>(true))
        {
            trail.widthMultiplier *= 0.35f;
            trail.time *= 0.25f;
            trail.minVertexDistance *= 0.25f;
        }
    }

    internal static void CompensateShrapnelMotion(GameObject root, float speedMultiplier)
    {
        // The inverse of the speed: a speed of 2 halves lifetimes and trail time and doubles
        // emission rate. Speed × lifetime, the length left behind in world space, stays the same.
        float lifetimeMultiplier = 1f / speedMultiplier;

        foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main;
            // Local-space particles move with the object and are left alone; only world-space
            // systems are adjusted.
            if (main.simulationSpace != ParticleSystemSimulationSpace.Local)
            {
                main.startLifetimeMultiplier *= lifetimeMultiplier;
                var emission = particles.emission;
                emission.rateOverTimeMultiplier *= speedMultiplier;
            }
        }

        foreach (ParticleSystemRenderer renderer in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            if (renderer.renderMode == ParticleSystemRenderMode.Stretch)
            {
                renderer.velocityScale *= lifetimeMultiplier;
            }
        }

        foreach (TrailRenderer trail in root.GetComponentsInChildren<TrailRenderer>(true))
        {
            trail.time *= lifetimeMultiplier;
        }
    }

    private static void ApplySupportedColors(Material material, Color color, float emissionStrength)
    {
        // A shader may expose several of these, and each one present is set.
        if (material.HasProperty(BaseColorProperty)) material.SetColor(BaseColorProperty, color);
        if (material.HasProperty(ColorProperty)) material.SetColor(ColorProperty, color);
        if (material.HasProperty(TintColorProperty)) material.SetColor(TintColorProperty, color);

        if (material.HasProperty(EmissionColorProperty))
        {
            // Emission is the color times the strength, so a strength of 2 doubles every channel.
            // The keyword is enabled for shaders that gate emission behind it.
            material.SetColor(EmissionColorProperty, color * emissionStrength);
            material.EnableKeyword("_EMISSION");
        }
    }

    /// <summary>
    /// Color is a struct, so only this copy changes and the caller's value stays the same.
    /// </summary>
    private static Color WithAlpha(this Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }
}
