/*
 * Indexes extra club songs and loads them on demand. Scan builds a case-insensitive map from song
 * name to file out of every folder with the song folder name under the plugins directory, and
 * publishes the names in sorted order. Has tells whether a name can be played. Load is a coroutine
 * that reads the file through UnityWebRequest, caches the clip and hands the clip, or null on
 * failure, to the callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ManorClubbingRevived;

// Extra songs are plain audio files in a folder anywhere under BepInEx/plugins, so any
// pack of songs drops in without rebuilding this mod.
//
//   BepInEx/plugins/<anything>/ManorClubSongs/<song name>.ogg
//
// Anything that isn't installed falls back to the clip on the room.
internal static class SongLibrary
{
    public const string FolderName = "ManorClubSongs";

    private static readonly Dictionary<string, string> Paths =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, AudioClip> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<string> Names { get; private set; } = Array.Empty<string>();

    public static void Scan()
    {
        Paths.Clear();
        // Searches at any depth, so when two packs have the same song the first folder enumerated
        // wins.
        foreach (var dir in Directory.GetDirectories(BepInEx.Paths.PluginPath, FolderName,
                     SearchOption.AllDirectories))
        {
            foreach (var file in Directory.GetFiles(dir))
            {
                // Only .ogg, .mp3 and .wav files count, whatever the case of the extension.
                if (TypeOf(file) == AudioType.UNKNOWN)
                {
                    continue;
                }
                var name = Path.GetFileNameWithoutExtension(file);
                if (Paths.ContainsKey(name))
                {
                    Plugin.Log.LogWarning($"Duplicate club song '{name}', keeping {Paths[name]}.");
                    continue;
                }
                Paths[name] = file;
            }
        }
        // Sorted, so the list order doesn't depend on how the file system enumerates.
        Names = Paths.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        Plugin.Log.LogInfo($"Found {Names.Count} extra club songs.");
    }

    /// <summary>
    /// An empty name means the room's own clip.
    /// </summary>
    public static bool Has(string name) => !string.IsNullOrEmpty(name) && Paths.ContainsKey(name);

    public static IEnumerator Load(string name, Action<AudioClip?> done)
    {
        // A cached clip that has since been destroyed compares equal to null and is loaded again.
        if (Cache.TryGetValue(name, out var clip) && clip != null)
        {
            done(clip);
            yield break;
        }

        // Callers must check Has first, because an unknown name throws here.
        var file = Paths[name];
        using var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, TypeOf(file));
        ((DownloadHandlerAudioClip)req.downloadHandler).compressed = true;
        yield return req.SendWebRequest();

        if (req.result != UnityWebRequest.Result.Success)
        {
            Plugin.Log.LogError($"Could not load club song '{name}': {req.error}");
            // Callers still get a callback, and with null they keep the original clip.
            done(null);
            yield break;
        }

        var loaded = DownloadHandlerAudioClip.GetContent(req);
        loaded.name = name;
        Cache[name] = loaded;
        done(loaded);
    }

    private static AudioType TypeOf(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".ogg" => AudioType.OGGVORBIS,
        ".mp3" => AudioType.MPEG,
        ".wav" => AudioType.WAV,
        _ => AudioType.UNKNOWN,
    };
}
