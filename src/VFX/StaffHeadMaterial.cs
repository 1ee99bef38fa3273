/*
 * Recolours the staff head by giving its head triangles a second, tinted material. Apply first
 * checks for a single native material with the expected name prefix and a Texture2D main texture,
 * then asks StaffHeadMesh for the two-submesh version of the mesh. It copies and tints the diffuse
 * texels, adds an emission map when the shader exposes one, and only then swaps the mesh and
 * materials. Checks that fail before the try block return with the renderer unchanged, and
 * failures inside it restore the native mesh and materials.
 */
using System;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace StaffsOfFracturing.VFX;

/// <summary>
/// Duplicates the vanilla material and applies the selected colour to the staff head.
/// Each call creates its own texture and material copies.
/// </summary>
internal static class StaffHeadMaterial
{
    /// <summary>
    /// Swaps in the partitioned staff mesh and assigns a tinted, optionally emissive copy of the
    /// native material to the head submesh. Any failure restores the native mesh and materials.
    /// </summary>
    internal static void Apply(Transform model, Color color, float emissionStrength)
    {
        if (!model || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
        var meshFilter = model.GetComponent<MeshFilter>();
        var renderer = model.GetComponent<MeshRenderer>();
        if (!meshFilter || !renderer || !meshFilter.sharedMesh) return;
        // Kept both for restoring on failure and for reuse as the material of submesh 0.
        var originalMaterials = renderer.sharedMaterials;
        if (originalMaterials.Length != 1
            || !originalMaterials[0]
            || !originalMaterials[0].name.StartsWith("FragStaff_mat", StringComparison.Ordinal))
        {
            Jotunn.Logger.LogWarning("Staff-head coloring skipped: the native staff material layout has changed.");
            return;
        }
        var baseMaterial = originalMaterials[0];
        if (!baseMaterial.HasProperty("_MainTex")
            || !(baseMaterial.GetTexture("_MainTex") is Texture2D originalTexture))
        {
            Jotunn.Logger.LogWarning("Staff-head coloring skipped: the native staff diffuse texture was not found.");
            return;
        }
        // Null means the mesh did not match the expected model; the renderer is left untouched.
        var headMesh = StaffHeadMesh.GetOrCreate(meshFilter.sharedMesh);
        if (!headMesh) return;
        Material material = null;
        Texture2D texture = null;
        Texture2D emissionTexture = null;
        // Captured before any change so the catch block can put it back.
        var originalMesh = meshFilter.sharedMesh;
        try
        {
            // Copy the native texels; the active render target is restored afterwards.
            var priorTarget = RenderTexture.active;
            try
            {
                texture = AssetUtils.DuplicateTexture(originalTexture);
            }
            finally { RenderTexture.active = priorTarget; }
            if (!texture) throw new InvalidOperationException("Could not copy the staff diffuse texture.");
            texture.name = "SOF_StaffHeadDiffuse_" + ColorUtility.ToHtmlStringRGB(color);
            // The copy samples with the same filtering, wrapping and anisotropy as the native
            // texture.
            CopySampling(originalTexture, texture);
            var colorPixels = texture.GetPixels();
            var emissionPixels = new Color[colorPixels.Length];
            for (var index = 0; index < colorPixels.Length; ++index)
            {
                var original = colorPixels[index];
                // Weighted luminance with 0.30, 0.59 and 0.11 for red, green and blue.
                var luminance = original.r * 0.30f + original.g * 0.59f + original.b * 0.11f;
                // The factor is luminance × 1.5 + 0.06, clamped to [0, 1]. A grey texel of 0.5
                // gives 0.81, so the result is 0.1 × original + 0.9 × (colour × 0.81). Black gives
                // 0.06, and any luminance above about 0.63 gives the full colour.
                var tinted = color * Mathf.Clamp01(luminance * 1.50f + 0.06f);
                tinted.a = original.a;
                // Blend mostly toward the tinted luminance; alpha is retained.
                colorPixels[index] = Color.Lerp(original, tinted, 0.9f);
                // Emission follows the texel's brightness scaled by emissionStrength, so a
                // strength of zero produces a black emission map.
                emissionPixels[index] = color * (luminance * emissionStrength);
                emissionPixels[index].a = original.a;
            }
            texture.SetPixels(colorPixels);
            // Mipmaps are rebuilt from the tinted texels, and the texture stays readable.
            texture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            material = new Material(baseMaterial)
            {
                name = "FragStaff_mat_SOF_Head_" + ColorUtility.ToHtmlStringRGB(color)
            };
            material.SetTexture("_MainTex", texture);
            // Without both emission properties the head material only carries the tinted diffuse.
            if (material.HasProperty("_EmissionMap") && material.HasProperty("_EmissionColor"))
            {
                // Mipmaps are generated only when the tinted texture has them.
                emissionTexture = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, texture.mipmapCount > 1)
                {
                    name = "SOF_StaffHeadEmission_" + ColorUtility.ToHtmlStringRGB(color)
                };
                CopySampling(originalTexture, emissionTexture);
                emissionTexture.SetPixels(emissionPixels);
                emissionTexture.Apply(updateMipmaps: true, makeNoLongerReadable: false);
                material.SetTexture("_EmissionMap", emissionTexture);
                // The emission map uses the main texture's tiling and offset so both maps line up.
                material.SetTextureScale("_EmissionMap", baseMaterial.GetTextureScale("_MainTex"));
                material.SetTextureOffset("_EmissionMap", baseMaterial.GetTextureOffset("_MainTex"));
                // A white emission colour lets the map alone set the glow.
                material.SetColor("_EmissionColor", Color.white);
                material.EnableKeyword("_EMISSION");
            }
            // The mesh swap comes last, so a failure above leaves nothing half assigned.
            meshFilter.sharedMesh = headMesh;
            // Submesh 0 keeps the native material, and submesh 1, the head, gets the new one.
            renderer.sharedMaterials = [originalMaterials[0], material];
        }
        catch (Exception exception)
        {
            // Reassigning the exact source mesh restores its native indices and bounds.
            meshFilter.sharedMesh = originalMesh;
            renderer.sharedMaterials = originalMaterials;
            // Only objects created by this call are destroyed; the partitioned mesh stays in the
            // StaffHeadMesh cache.
            if (material) UnityEngine.Object.DestroyImmediate(material);
            if (texture) UnityEngine.Object.DestroyImmediate(texture);
            if (emissionTexture) UnityEngine.Object.DestroyImmediate(emissionTexture);
            Jotunn.Logger.LogWarning("Staff-head coloring skipped; native appearance preserved: " + exception.Message);
        }
    }

    private static void CopySampling(Texture source, Texture destination)
    {
        destination.filterMode = source.filterMode;
        destination.wrapModeU = source.wrapModeU;
        destination.wrapModeV = source.wrapModeV;
        destination.wrapModeW = source.wrapModeW;
        destination.anisoLevel = source.anisoLevel;
        destination.mipMapBias = source.mipMapBias;
    }
}
