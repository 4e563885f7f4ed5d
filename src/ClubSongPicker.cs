using System.Collections;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Photon.Pun;
using UnityEngine;

namespace ManorClubbingRevived;

// Lives on the root of every copy of a club start room.
//
// The host picks the song and shares it through the room properties, so every player
// hears the same one; with no pick the original clip plays, exactly like vanilla.
internal class ClubSongPicker : MonoBehaviour
{
    /// <summary>
    /// One room property for the whole session. Each new pick overwrites the last.
    /// </summary>
    private const string PropertyKey = "ManorClub.Song";
    private const float ClientTimeout = 10f;

    public AudioSource music;

    private void Start()
    {
        if (music == null)
        {
            return;
        }

        if (!SemiFunc.IsMultiplayer())
        {
            Apply(Pick());
            return;
        }

        // Worked out on every client from local state, so host and client get the same token for
        // the same room in the same level.
        var token = Token();
        if (PhotonNetwork.IsMasterClient)
        {
            var song = Pick();
            // The value is "token|song", for example "2:1001|MySong". An empty song means "play
            // the original".
            PhotonNetwork.CurrentRoom.SetCustomProperties(
                new Hashtable { [PropertyKey] = token + "|" + song });
            Apply(song);
        }
        else
        {
            StartCoroutine(WaitForHost(token));
        }
    }

    private static string Pick()
    {
        var names = SongLibrary.Names;
        // With a chance of 0.5, about half of all rooms keep the original clip. A value of 1
        // always picks a song, provided one is installed.
        if (names.Count == 0 || Random.value >= Plugin.CustomSongChance.Value)
        {
            return "";
        }
        return names[Random.Range(0, names.Count)];
    }

    // Pair the picks by how many levels this run has finished and the room's lowest view id.
    private string Token()
    {
        // Zero means "no view yet". Views with an id of 0 or less are ignored, so a room without
        // views gives "levels:0".
        var offset = 0;
        foreach (var view in GetComponentsInChildren<PhotonView>(true))
        {
            if (view.ViewID > 0)
            {
                offset = offset == 0 ? view.ViewID : Mathf.Min(offset, view.ViewID);
            }
        }
        return $"{RunManager.instance.levelsCompleted}:{offset}";
    }

    private IEnumerator WaitForHost(string token)
    {
        var waited = 0f;
        while (waited < ClientTimeout)
        {
            if (PhotonNetwork.CurrentRoom != null
                && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(PropertyKey, out var value)
                && value is string pick
                && pick.StartsWith(token + "|"))
            {
                // The song name itself can contain '|', so everything after the first separator is
                // kept.
                Apply(pick.Substring(token.Length + 1));
                yield break;
            }

            // Unscaled, so the timeout doesn't depend on the game's timescale.
            waited += Time.unscaledDeltaTime;
            yield return null;
        }

        Plugin.Log.LogWarning("No song pick from host, playing the original.");
        Apply("");
    }

    private void Apply(string song)
    {
        // An empty name, or a song the host has that this player doesn't, falls back to the room's
        // clip.
        if (!SongLibrary.Has(song))
        {
            if (song != "")
            {
                Plugin.Log.LogWarning($"Club song '{song}' not installed here, playing the original.");
            }
            music.Play();
            return;
        }

        Plugin.Log.LogInfo($"Club song: {song}");
        StartCoroutine(SongLibrary.Load(song, clip =>
        {
            // A failed load still plays, using the original clip.
            if (clip != null)
            {
                music.clip = clip;
            }
            music.Play();
        }));
    }
}
