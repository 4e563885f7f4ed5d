/*
 * Builds a Manor variant whose start rooms are the club rooms and registers it with REPOLib. It
 * finds vanilla Manor in RunManager's level list, loads the asset bundle and picks a donor start
 * room that holds every part to swap. Each club prefab is then built by StartRoomBuilder under one
 * hidden, persistent parent. Manor is cloned and renamed, and its module lists are snapshotted
 * before RegisterLevel and written onto the clone afterwards, so that order must stay.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace ManorClubbingRevived;

// Registers a copy of Manor whose start rooms are the club rooms, each using Manor's
// truck and extraction point.
internal static class ClubLevel
{
    // The club start rooms in the bundle.
    private static readonly string[] RoomAssets =
    [
        "manorclub/start_clubbing_1_1",
        "manorclub/start_clubbing_2_1",
        "manorclub/start_clubbing_2_2",
    ];

    /// <summary>
    /// Paths looked up directly under a room root with Transform.Find; a donor needs both, and each
    /// club room gets copies of them.
    /// </summary>
    private static readonly string[] SwappedChildren = ["Truck Run", "Extraction Point"];

    public static void Register()
    {
        var levels = RunManager.instance.levels;
        // The exact vanilla name wins; any name containing "Manor" is only a fallback, and null
        // entries are skipped.
        var manor = levels.FirstOrDefault(l => l != null && l.name == "Level - Manor")
                    ?? levels.FirstOrDefault(l => l != null && l.name.Contains("Manor"));
        if (manor == null)
        {
            Plugin.Log.LogError("Vanilla Manor level not found, aborting.");
            return;
        }

        var bundle = AssetBundle.LoadFromFile(Plugin.BundlePath);
        if (bundle == null)
        {
            Plugin.Log.LogError($"Could not load {Plugin.BundlePath}.");
            return;
        }

        // Take the first vanilla start room that has every part to swap.
        var donor = manor.StartRooms
            .Select(r => r?.Prefab)
            .FirstOrDefault(p => p != null && SwappedChildren.All(c => p.transform.Find(c) != null));
        // With no donor the rooms are still built, but StartRoomBuilder returns before swapping,
        // so they keep their own truck parts.
        if (donor == null)
        {
            Plugin.Log.LogWarning("No vanilla Manor start room with a truck found, keeping the old truck.");
        }
        else
        {
            Plugin.Log.LogInfo($"Using vanilla start room '{donor.name}' as truck donor.");
        }

        // Rooms instantiated under an inactive parent stay inactive in the hierarchy, so their
        // scripts don't start; DontDestroyOnLoad keeps them through scene loads.
        var templates = new GameObject("ManorClub Templates");
        templates.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(templates);

        var startRooms = new List<GameObject>();
        foreach (var asset in RoomAssets)
        {
            var prefab = bundle.LoadAsset<GameObject>(asset);
            if (prefab == null)
            {
                Plugin.Log.LogError($"Missing '{asset}' in bundle.");
                continue;
            }
            // Missing assets are skipped, so between zero and three rooms end up in the list.
            startRooms.Add(StartRoomBuilder.Build(prefab, donor, templates.transform, SwappedChildren));
        }
        if (startRooms.Count == 0)
        {
            return;
        }

        // Works on a clone of the Manor asset, so the renaming below leaves the vanilla level as
        // it is.
        var level = UnityEngine.Object.Instantiate(manor);
        level.name = "Level - Manor Club";
        level.NarrativeName = "Manor Club";
        level.NarrativeNameLocalized = null;

        // Registering the level can change its module lists, so Manor's are put back afterwards.
        var modules = ModuleLists.Snapshot(manor);

        var content = ScriptableObject.CreateInstance<LevelContent>();
        content.name = "Manor Club";
        // A field name that doesn't exist makes GetField return null and throws, which the
        // RunManager.Awake postfix catches and logs.
        SetField(content, "_level", level);
        SetField(content, "_startRooms", startRooms);
        Levels.RegisterLevel(content);

        ModuleLists.Restore(level, modules);
        Plugin.Log.LogInfo($"Registered '{level.name}' with {startRooms.Count} club start rooms.");
    }

    private static void SetField(object target, string field, object value)
    {
        target.GetType()
            .GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!
            .SetValue(target, value);
    }
}
