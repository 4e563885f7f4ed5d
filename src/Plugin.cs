/*
 * BepInEx entry point that binds the two audio settings and resolves the bundle path. It then
 * scans the installed songs and patches RunManager.Awake. Level registration happens later, in a
 * postfix that runs once after REPOLib's own patches.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ManorClubbingRevived;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("REPOLib")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "Obdabex.ManorClubbingRevived";
    public const string Name = "ManorClubbingRevived";
    public const string Version = "1.1.0";
    public const string BundleFile = "manorclub.bundle";

    internal static ManualLogSource Log = null!;
    internal static string BundlePath = null!;
    internal static ConfigEntry<bool> MixClubMusic = null!;
    internal static ConfigEntry<float> CustomSongChance = null!;

    private void Awake()
    {
        Log = Logger;
        MixClubMusic = Config.Bind("Audio", "MixClubMusic", false,
            "Route the club music through the game's music volume slider. "
            + "Off keeps the original unmixed audio.");
        CustomSongChance = Config.Bind("Audio", "CustomSongChance", 0.5f,
            new ConfigDescription(
                "Chance the club plays an extra song instead of its original one. "
                + "Only the host's value counts.",
                new AcceptableValueRange<float>(0f, 1f)));
        // The bundle is expected beside the plugin's DLL.
        BundlePath = Path.Combine(Path.GetDirectoryName(Info.Location)!, BundleFile);

        // Must run before any club room starts, since the picker reads SongLibrary.Names.
        SongLibrary.Scan();

        new Harmony(Guid).PatchAll(typeof(RunManagerAwakePatch));
        Log.LogInfo($"{Name} {Version} loaded, bundle: {BundlePath}");
    }
}

// Runs after REPOLib's own RunManager.Awake patches, so its level list is already final.
[HarmonyPatch(typeof(RunManager), "Awake")]
internal static class RunManagerAwakePatch
{
    /// <summary>
    /// Set before registering, so neither a later RunManager.Awake nor a retry after a failure
    /// registers the level a second time.
    /// </summary>
    private static bool _done;

    [HarmonyPostfix]
    [HarmonyAfter("REPOLib")]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix()
    {
        if (_done)
        {
            return;
        }
        _done = true;
        // Errors are logged rather than thrown out of RunManager.Awake.
        try
        {
            ClubLevel.Register();
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogError($"Failed to register Manor Club: {ex}");
        }
    }
}
