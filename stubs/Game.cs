// Stand-in for the game's own classes that this mod and the start call: the run's level list, the
// levels with their start rooms and modules, the audio manager's music group and the multiplayer check.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public class RunManager : MonoBehaviour
{
    public static RunManager instance = null!;
    public List<Level> levels = new();
    public int levelsCompleted;

    private void Awake()
    {
        instance = this;
    }
}

public class Level : ScriptableObject
{
    public string NarrativeName = "";
    public string? NarrativeNameLocalized;
    public List<PrefabRef> StartRooms = new();
    public List<PrefabRef> ModulesNormal1 = new(), ModulesPassage1 = new(), ModulesDeadEnd1 = new(), ModulesExtraction1 = new();
    public List<PrefabRef> ModulesNormal2 = new(), ModulesPassage2 = new(), ModulesDeadEnd2 = new(), ModulesExtraction2 = new();
    public List<PrefabRef> ModulesNormal3 = new(), ModulesPassage3 = new(), ModulesDeadEnd3 = new(), ModulesExtraction3 = new();
}

public class PrefabRef
{
    public GameObject Prefab = null!;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager? instance;
    public AudioMixerGroup? MusicMasterGroup;

    private void Awake()
    {
        instance = this;
    }
}

public static class SemiFunc
{
    /// <summary>A multiplayer game is one that the host started in a Photon room.</summary>
    public static bool IsMultiplayer() => PhotonNetwork.CurrentRoom != null;
}
