/*
 * Checks what the mod shows on clients. Networked arcs and poison zones are mirrored onto a second
 * copy built from the owner's ZDO. Materials and icons get tinted copies only when a graphics
 * device is present. The verified staff mesh is split so that only its head is tinted. Each test
 * starts a fresh World, optionally with a Vulkan device, and advances time through EngineLoop, so
 * spawning, syncing and timed removal happen in test order.
 */
using System.Linq;
using Jotunn.Managers;
using StaffsOfFracturing.Configuration;
using StaffsOfFracturing.VFX;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace StaffsOfFracturing.Tests;

public class ClientTests
{
    /// <summary>
    /// Builds a second instance of the prefab bound to the same ZDO as an owned live object,
    /// standing for the copy another peer sees; tests step the loop once afterwards so the copy can
    /// read the synced state.
    /// </summary>
    private static GameObject RemoteCopy(GameObject owned, string prefab) =>
        ZNetScene.instance.SpawnRemoteCopy(PrefabManager.Instance.GetPrefab(prefab), owned.GetComponent<ZNetView>().GetZDO());

    [Fact]
    public void ArcReachesASecondPeerFromItsZdoAndVanishesForBothAfterItsTime()
    {
        World.Start();
        Vector3 start = new Vector3(1f, 1f, 1f), end = new Vector3(4f, 1f, 5f);
        // An arc only 0.05 long gives no live object, unlike the 5-long arc spawned next.
        VfxFactory.SpawnLightningArc(start, start + Vector3.up * 0.05f);
        Assert.Empty(World.Live("SOF_LightningArc"));
        VfxFactory.SpawnLightningArc(start, end);
        GameObject remote = RemoteCopy(World.Live("SOF_LightningArc").Single(), "SOF_LightningArc");
        EngineLoop.Step(0.02f);
        Assert.Equal(start, remote.transform.position);
        // end - start is (3, 0, 4) with length 5, so dividing by 5 gives the unit direction; a dot
        // product of 1 means the copy's forward lies exactly along the arc, and its x scale
        // carries the length.
        Assert.Equal(1f, Vector3.Dot(remote.transform.rotation * Vector3.forward, (end - start) / 5f), 4);
        Assert.Equal(5f, remote.transform.localScale.x, 4);
        // After 0.02 + 0.86 = 0.88 s both the owner's arc and the remote copy still exist, and by
        // 0.94 s both are gone, so the arc's lifetime lies between the two.
        EngineLoop.Run(0.86f);
        Assert.Equal(2, World.Live("SOF_LightningArc").Length);
        EngineLoop.Run(0.06f);
        Assert.Empty(World.Live("SOF_LightningArc"));
    }

    [Fact]
    public void PoisonZoneRadiusScalesASecondPeersCopyAndItsEndRemovesBoth()
    {
        World.Start();
        Player player = World.Spawn<Player>("Player", Vector3.up);
        ModConfig.PoisonExplosionRadius.Value = 5f;
        ModConfig.PoisonDuration.Value = 3f;
        World.Ball("Jade", player, new Vector3(0f, 1f, 3f), Vector3.down * 10f);
        EngineLoop.Run(0.3f);
        GameObject remote = RemoteCopy(World.Live("SOF_PoisonZone").Single(), "SOF_PoisonZone");
        EngineLoop.Step(0.02f);
        // The copy's scale is the configured radius over 3.5, here 5 / 3.5 ≈ 1.4286; since the
        // copy is built from the bare prefab, it must take the radius from its ZDO.
        Assert.Equal(5f / 3.5f, remote.transform.localScale.x, 4);
        Assert.Equal(2, World.Live("SOF_PoisonZone").Length);
        // Three more seconds pass the 3 s duration counted from impact, so the owner's zone and
        // the mirrored copy are both removed.
        EngineLoop.Run(3f);
        Assert.Empty(World.Live("SOF_PoisonZone"));
    }

    private static Sprite VanillaIcon() => PrefabManager.Instance.GetPrefab("StaffClusterbomb").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];

    private static Transform Attach(string gem) => ItemManager.Instance.GetItem("SOF_StaffFracturing" + gem).ItemPrefab.transform.Find("attach");

    /// <summary>
    /// First particle renderer of the prefab, inactive children included; for a ball this holds the
    /// material that tinting either replaces or leaves shared.
    /// </summary>
    private static Material BallMaterial(string prefab) =>
        PrefabManager.Instance.GetPrefab(prefab).GetComponentsInChildren<ParticleSystemRenderer>(true)[0].sharedMaterial;

    [Fact]
    public void WithADeviceBallsTakeTintedMaterialCopiesAndStaffsTintedIcons()
    {
        World.Start(device: GraphicsDeviceType.Vulkan);
        Material vanilla = BallMaterial("staff_clusterbombstaff_splinter_projectile");
        Material ball = BallMaterial("SOF_StaffFracturingIolite_Ball");
        Assert.NotSame(vanilla, ball);
        // The copy appends _SOF_ and a hex code to the vanilla name, while the vanilla material
        // keeps its name and an unset _Color, so tinting never writes into the shared original.
        Assert.Equal("splinter_fx_SOF_3D9EFF", ball.name);
        Assert.Equal(VfxStyler.Lightning, ball.GetColor("_Color"));
        Assert.Equal(("splinter_fx", default(Color)), (vanilla.name, vanilla.GetColor("_Color")));

        Sprite vanillaIcon = VanillaIcon();
        Color grey = vanillaIcon.texture.GetPixels()[0];
        foreach (var (gem, tint) in new[] { ("Iolite", VfxStyler.Lightning), ("Jade", VfxStyler.Poison), ("Bloodstone", VfxStyler.Blood) })
        {
            Sprite icon = World.Staff(gem).m_shared.m_icons.Single();
            Assert.NotSame(vanillaIcon, icon);
            Color pixel = icon.texture.GetPixels()[0];
            // Each staff's icon must move toward its gem's tint in RGB and keep the grey's alpha;
            // the assert after the loop confirms the vanilla texture was not repainted in place.
            Assert.True(Distance(pixel, tint) < Distance(grey, tint));
            Assert.Equal(grey.a, pixel.a);
        }
        Assert.Equal(grey, vanillaIcon.texture.GetPixels()[0]);
    }

    private static float Distance(Color a, Color b) => new Vector3(a.r - b.r, a.g - b.g, a.b - b.b).magnitude;

    [Fact]
    public void WithTheNullDeviceMaterialsAndIconsStayAsTheyWere()
    {
        World.Start();
        // With the default Null device nothing is copied: the Jade ball shares the vanilla
        // material, the staff reuses the vanilla sprite, and no head effect is added under attach.
        Assert.Same(BallMaterial("staff_clusterbombstaff_splinter_projectile"), BallMaterial("SOF_StaffFracturingJade_Ball"));
        Assert.Same(VanillaIcon(), World.Staff("Jade").m_shared.m_icons.Single());
        Assert.Null(Attach("Jade").Find("SOF_StaffHeadVfx"));
    }

    /// <summary>A mesh with the verified staff's metadata: 408 triangles reach below y 1.09, 3252 lie above.</summary>
    private static Mesh VerifiedStaffMesh()
    {
        // The first 1000 vertices sit at y 0.5 and the rest at 1.5; vertices 0 and 3048 then move
        // to opposite corners, so RecalculateBounds gives a centre near (0.064, 1.044, 0) and
        // extents near (0.127, 1.074, 0.210).
        var vertices = new Vector3[3049];
        for (int i = 0; i < vertices.Length; i++) vertices[i] = new Vector3(0.05f, i < 1000 ? 0.5f : 1.5f, 0f);
        vertices[0] = new Vector3(0.064486995f - 0.127459f, 1.0441985f - 1.0736005f, -0.209847f);
        vertices[3048] = new Vector3(0.064486995f + 0.127459f, 1.0441985f + 1.0736005f, 0.209847f);
        var triangles = new int[10980];
        for (int t = 0; t < 3660; t++)
        {
            // Only even triangles with t < 816 take a first index below 1000, where t % 1000 is t
            // itself; that makes 408 triangles that reach low vertices, while the other 3252 use
            // only indices from 1000 up.
            triangles[t * 3] = t % 2 == 0 && t < 816 ? t % 1000 : 1000 + t % 2049;
            triangles[t * 3 + 1] = 1000 + (t + 1) % 2049;
            triangles[t * 3 + 2] = 1000 + (t + 2) % 2049;
        }
        var mesh = new Mesh { name = "verified", vertices = vertices, triangles = triangles };
        mesh.RecalculateBounds();
        return mesh;
    }

    [Fact]
    public void StaffHeadSplitsTheVerifiedMeshAndTintsOnlyTheHeadButLeavesOtherModelsNative()
    {
        World.Start(device: GraphicsDeviceType.Vulkan);
        // The stub's placeholder mesh lacks that metadata, so its model keeps one unsplit mesh and
        // a single material.
        Transform placeholder = Attach("Iolite").Find("default");
        Assert.Equal("staff_placeholder", placeholder.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Equal(new[] { "FragStaff_mat" }, placeholder.GetComponent<MeshRenderer>().sharedMaterials.Select(m => m.name));

        Mesh native = VerifiedStaffMesh();
        Transform vanilla = null;
        // This world swaps the vanilla staff's mesh for the verified one before registration, so
        // the mod's clone starts from it; vanilla is kept so the test can confirm that the
        // original stays untouched.
        World.Start(device: GraphicsDeviceType.Vulkan, beforeRegistration: () =>
            (vanilla = PrefabManager.Instance.GetPrefab("StaffClusterbomb").transform.Find("attach/default")).GetComponent<MeshFilter>().sharedMesh = native);
        Material nativeMaterial = vanilla.GetComponent<MeshRenderer>().sharedMaterial;
        Transform model = Attach("Jade").Find("default");

        Mesh split = model.GetComponent<MeshFilter>().sharedMesh;
        Assert.NotSame(native, split);
        Assert.Equal(2, split.subMeshCount);
        // 408 low triangles × 3 = 1224 indices form submesh 0, and 3252 × 3 = 9756 form submesh 1,
        // so the split puts the low triangles first.
        Assert.Equal((0, 1224), (split.GetSubMesh(0).indexStart, split.GetSubMesh(0).indexCount));
        Assert.Equal((1224, 9756), (split.GetSubMesh(1).indexStart, split.GetSubMesh(1).indexCount));
        var indices = new ushort[10980];
        split.GetIndexBuffer().GetData(indices);
        // Only the first index of each low triangle is below 1000, since its other two point into
        // the upper range, so only t * 3 is checked.
        Assert.All(Enumerable.Range(0, 408), t => Assert.True(indices[t * 3] < 1000));
        Assert.All(indices.Skip(1224), index => Assert.True(index >= 1000));
        Material[] materials = model.GetComponent<MeshRenderer>().sharedMaterials;
        Assert.Same(nativeMaterial, materials[0]);
        Assert.Equal("FragStaff_mat_SOF_Head_3DF24D", materials[1].name);
        Assert.NotSame(nativeMaterial.GetTexture("_MainTex"), materials[1].GetTexture("_MainTex"));
        Assert.Same(native, vanilla.GetComponent<MeshFilter>().sharedMesh);
        Assert.Equal(new[] { nativeMaterial }, vanilla.GetComponent<MeshRenderer>().sharedMaterials);
    }

    [Fact]
    public void AnIoliteStaffInTheWorldShowsItsFlickeringHeadArcs()
    {
        World.Start(device: GraphicsDeviceType.Vulkan);
        GameObject staff = Object.Instantiate(ItemManager.Instance.GetItem("SOF_StaffFracturingIolite").ItemPrefab);
        Transform root = staff.transform.Find("attach/SOF_StaffHeadVfx");
        bool shown = false;
        // Twenty 0.02 s frames give the flicker time to show an enabled arc; every point of a
        // shown arc must stay within 0.1451 of the origin, and the effect always owns exactly two
        // line renderers, lit or not.
        for (int frame = 0; frame < 20; frame++)
        {
            EngineLoop.Step(0.02f);
            foreach (LineRenderer line in root.GetComponentsInChildren<LineRenderer>().Where(l => l.enabled))
            {
                shown = true;
                Assert.All(Enumerable.Range(0, line.positionCount), i => Assert.True(line.GetPosition(i).magnitude <= 0.1451f));
            }
        }
        Assert.True(shown);
        Assert.Equal(2, root.GetComponentsInChildren<LineRenderer>().Length);
    }
}
