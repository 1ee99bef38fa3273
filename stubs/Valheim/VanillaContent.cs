// Stand-in for the game's vanilla prefabs that the mod reads: plain placeholders whose numbers are
// stand-in values and whose art is blank (small solid textures, a placeholder staff mesh).
using System.Collections.Generic;
using UnityEngine;

internal static class VanillaContent
{
    internal static List<GameObject> Build(Transform holder)
    {
        var prefabs = new List<GameObject>();
        GameObject Add(string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder, false);
            prefabs.Add(prefab);
            return prefab;
        }

        var particleShader = new Shader("Particles/Standard", "_MainTex", "_Color", "_TintColor", "_EmissionColor");
        Material ParticleMaterial(string name) => new Material(particleShader) { name = name };

        GameObject splinter = Add("staff_clusterbombstaff_splinter_projectile");
        Projectile splinterProjectile = splinter.AddComponent<Projectile>();
        splinterProjectile.m_ttl = 3f;
        splinterProjectile.m_gravity = 9.81f;
        splinterProjectile.m_rayRadius = 0.1f;
        splinterProjectile.m_aoe = 0.5f;
        splinterProjectile.m_stayAfterHitStatic = true;
        splinterProjectile.m_damage.m_fire = 6f;
        AddParticles(splinter, "fx", ParticleMaterial("splinter_fx"));
        splinter.AddComponent<Light>();

        GameObject primary = Add("staff_clusterbombstaff_projectile");
        Projectile primaryProjectile = primary.AddComponent<Projectile>();
        primaryProjectile.m_ttl = 10f;
        primaryProjectile.m_rayRadius = 0.2f;
        primaryProjectile.m_spawnOnHit = splinter;
        primaryProjectile.m_spawnCount = 12;

        var staffShader = new Shader("Custom/Creature", "_MainTex", "_Color", "_EmissionColor", "_EmissionMap");
        var staffMaterial = new Material(staffShader) { name = "FragStaff_mat" };
        staffMaterial.SetTexture("_MainTex", Solid("FragStaff_d", new Color(0.5f, 0.5f, 0.5f)));
        GameObject staff = Add("StaffClusterbomb");
        ItemDrop.ItemData.SharedData shared = staff.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_staffclusterbomb";
        shared.m_damages = new HitData.DamageTypes { m_blunt = 20f, m_fire = 20f };
        shared.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 5f, m_fire = 5f };
        shared.m_skillType = Skills.SkillType.ElementalMagic;
        shared.m_attack.m_attackProjectile = primary;
        shared.m_attack.m_projectileVel = 30f;
        Texture2D icon = Solid("StaffClusterbomb_icon", new Color(0.5f, 0.5f, 0.5f));
        Sprite iconSprite = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f), 100f);
        iconSprite.name = "StaffClusterbomb";
        shared.m_icons = new[] { iconSprite };
        GameObject model = Child(Child(staff, "attach"), "default");
        var placeholderMesh = new Mesh
        {
            name = "staff_placeholder",
            vertices = new[] { Vector3.zero, new Vector3(0f, 2f, 0f), new Vector3(0.1f, 1f, 0f) },
            triangles = new[] { 0, 1, 2 }
        };
        placeholderMesh.RecalculateBounds();
        model.AddComponent<MeshFilter>().sharedMesh = placeholderMesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = staffMaterial;

        AddParticles(Child(Child(Child(Add("StaffLightning"), "attach"), "Loaded"), "Lightning"), "sparks",
            ParticleMaterial("lightning_sparks"));
        foreach (string name in new[] { "fx_chainlightning_hit", "fx_chainlightning_spread", "fx_clusterbombstaff_hit" })
        {
            GameObject effect = Add(name);
            AddNetworkedTimeout(effect, 2f);
            AddParticles(effect, "particles", ParticleMaterial(name + "_mat"));
        }

        GameObject cloud = Add("poisoncloud");
        AddNetworkedTimeout(cloud, 10f);
        cloud.AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = ParticleMaterial("poison_cloud");
        Add("vfx_Poison");

        GameObject splitner = Add("projectile_splitner_lightning");
        splitner.AddComponent<ZNetView>();
        splitner.AddComponent<Projectile>();
        Child(splitner, "trail").AddComponent<TrailRenderer>().sharedMaterial = ParticleMaterial("trail");

        foreach (string name in new[] { "GemstoneBlue", "GemstoneGreen", "GemstoneRed", "FlametalNew" })
            Add(name).AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();

        AddParticles(Child(Child(Child(Add("AtgeirHimminAfl"), "attach"), "equiped"), "Sparcs"), "sparks",
            ParticleMaterial("atgeir_sparks"));
        return prefabs;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static void AddParticles(GameObject parent, string name, Material material)
    {
        Child(parent, name).AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
    }

    private static void AddNetworkedTimeout(GameObject effect, float timeout)
    {
        effect.AddComponent<ZNetView>();
        TimedDestruction destruction = effect.AddComponent<TimedDestruction>();
        destruction.m_timeout = timeout;
        destruction.m_triggerOnAwake = true;
    }

    private static Texture2D Solid(string name, Color color)
    {
        var texture = new Texture2D(4, 4) { name = name };
        var pixels = new Color[16];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
        texture.SetPixels(pixels);
        return texture;
    }
}
