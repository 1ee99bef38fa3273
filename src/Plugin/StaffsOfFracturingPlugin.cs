/*
 * Entry point of the mod. It binds configuration, applies the assembly's Harmony patches, and
 * defers content registration until Jotunn reports that vanilla prefabs are available. The Jotunn
 * attributes declare network compatibility and config synchronization rules. On destroy it
 * detaches the event handler and removes only the patches made under this mod's id.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using StaffsOfFracturing.Items;

namespace StaffsOfFracturing.Plugin;

[BepInPlugin(ModGuid, ModName, ModVersion)]
[BepInDependency("com.jotunn.jotunn", "2.30.0")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
[SynchronizationMode(AdminOnlyStrictness.IfOnServer)]
public sealed class StaffsOfFracturingPlugin : BaseUnityPlugin
{
    public const string ModGuid = "com.valratro.staffsoffracturing";
    public const string ModName = "Staffs of Fracturing";
    public const string ModVersion = "1.0.5";

    internal static StaffsOfFracturingPlugin Instance { get; private set; }
    internal ManualLogSource ModLogger => Logger;
    private Harmony harmony;

    private void Awake()
    {
        Instance = this;
        // Config is bound before patching and registration, so patched code and content can read
        // its values.
        Configuration.ModConfig.Bind(Config);

        harmony = new Harmony(ModGuid);
        harmony.PatchAll();

        PrefabManager.OnVanillaPrefabsAvailable += RegisterContent;
        Logger.LogInfo($"{ModName} {ModVersion} initialized; waiting for vanilla prefabs.");
    }

    private void RegisterContent()
    {
        try
        {
            // An exception is logged instead of propagating into the event invocation. Any content
            // after the failing step stays unregistered.
            ContentRegistry.RegisterAll();
        }
        catch (Exception ex)
        {
            Logger.LogError($"Content registration failed: {ex}");
        }
    }

    private void OnDestroy()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterContent;
        harmony?.UnpatchAll(ModGuid);
        // The static is cleared only while it still refers to this instance.
        if (Instance == this) Instance = null;
    }
}
