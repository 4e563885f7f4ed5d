using UnityEngine;

namespace ManorClubbingRevived;

// With mixing on, point every source that has no output group at the music group,
// so the music volume slider applies. Off by default.
internal class ClubAudioFix : MonoBehaviour
{
    /// <summary>
    /// Runs when the room is instantiated, before ClubSongPicker.Start plays the music, so the
    /// routing is set before anything is heard.
    /// </summary>
    private void Awake()
    {
        if (!Plugin.MixClubMusic.Value)
        {
            return;
        }

        var audio = AudioManager.instance;
        if (audio == null || audio.MusicMasterGroup == null)
        {
            Plugin.Log.LogWarning($"{name}: AudioManager not ready, club music stays unmixed.");
            return;
        }

        // Includes inactive children. Sources that already have a group keep it.
        foreach (var source in GetComponentsInChildren<AudioSource>(true))
        {
            if (source.outputAudioMixerGroup == null)
            {
                source.outputAudioMixerGroup = audio.MusicMasterGroup;
            }
        }
    }
}
