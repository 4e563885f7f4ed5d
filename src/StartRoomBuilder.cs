/*
 * Turns one club prefab into a start room. It instantiates the prefab, adds ClubAudioFix, stops
 * the music from playing on awake and hands it to a ClubSongPicker. With a donor, each named child
 * is replaced by a copy of the donor's part. ReferenceFixer runs while the old parts still exist,
 * since it maps paths under them, and only then are the old parts destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ManorClubbingRevived;

// Builds one club start room: instances the club prefab, hooks up its music and swaps
// in copies of the donor's truck parts, then points references at the new parts.
internal static class StartRoomBuilder
{
    public static GameObject Build(GameObject source, GameObject? donor, Transform parent,
        string[] children)
    {
        var room = UnityEngine.Object.Instantiate(source, parent);
        // Drops the "(Clone)" suffix that Instantiate adds.
        room.name = source.name;
        room.AddComponent<ClubAudioFix>();

        // The picker starts the music once the song is known.
        var music = room.transform.Find("Audio Source")?.GetComponent<AudioSource>();
        if (music != null)
        {
            // Otherwise the original clip would start before the picker has chosen a song.
            music.playOnAwake = false;
            room.AddComponent<ClubSongPicker>().music = music;
        }
        else
        {
            Plugin.Log.LogWarning($"{room.name}: no club music source found, custom songs disabled for this room.");
        }

        if (donor == null)
        {
            return room;
        }

        var swaps = new List<(Transform old, Transform copy)>();
        foreach (var path in children)
        {
            var old = room.transform.Find(path);
            var donorPart = donor.transform.Find(path);
            if (old == null || donorPart == null)
            {
                Plugin.Log.LogWarning($"{room.name}: cannot swap '{path}'.");
                continue;
            }

            // Renamed first, so the copy can take the exact name and later lookups by path find
            // the copy.
            old.name = path + " (old)";

            var part = UnityEngine.Object.Instantiate(donorPart.gameObject, room.transform);
            part.name = path;
            // The copy takes the old part's place in the child order and its local pose.
            part.transform.SetSiblingIndex(old.GetSiblingIndex());
            part.transform.localPosition = old.localPosition;
            part.transform.localRotation = old.localRotation;
            part.transform.localScale = old.localScale;
            swaps.Add((old, part.transform));
        }

        new ReferenceFixer(room.transform, donor.transform, swaps).Run();

        foreach (var (old, _) in swaps)
        {
            // Destroyed immediately, so the template no longer holds the old parts when it is
            // registered.
            UnityEngine.Object.DestroyImmediate(old.gameObject);
        }
        return room;
    }
}
