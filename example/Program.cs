// The start: does the host's part around the plug-in, as BepInEx's chainloader and the game would,
// and prints each spawned club room. Usage: <game folder> [single|multi|client]
using System;
using System.Linq;
using BepInEx;
using ManorClubbingRevived;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

if (args.Length == 0)
{
    Console.WriteLine("usage: <game folder> [single|multi|client]");
    return;
}
var mode = args.Length > 1 ? args[1] : "single";
Host.Load(args[0]);
Host.StartGame(Host.Manor());
if (mode != "single")
{
    PhotonNetwork.CurrentRoom = new Room();
}
if (mode != "client")
{
    PhotonNetwork.IsMasterClient = true;
    Host.Print(Host.Spawn());
}
if (mode != "single")
{
    // A client in the same room; with "client" its host never picks.
    PhotonNetwork.IsMasterClient = false;
    Host.Print(Host.Spawn());
}

public static class Host
{
    /// <summary>Sets the game root and loads the plug-in as BepInEx's chainloader does.</summary>
    public static Plugin Load(string gameRoot)
    {
        Paths.SetGameRoot(gameRoot);
        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>The game's Manor level, whose start room has a truck with a screen and a view, and an extraction point.</summary>
    public static Level Manor()
    {
        var room = new GameObject("Start Room - Manor");
        var truck = Child(room, "Truck Run");
        Child(truck, "Truck Screen");
        truck.AddComponent<PhotonView>().ViewID = 1001;
        Child(room, "Extraction Point");
        var manor = ScriptableObject.CreateInstance<Level>();
        manor.name = "Level - Manor";
        manor.NarrativeName = "Manor";
        manor.StartRooms.Add(new PrefabRef { Prefab = room });
        return manor;
    }

    /// <summary>The game's audio manager, then its run manager holding the given level, woken.</summary>
    public static RunManager StartGame(Level level)
    {
        new GameObject("Audio Manager").AddComponent<AudioManager>().MusicMasterGroup = new AudioMixerGroup { name = "Music" };
        var manager = new GameObject("Run Manager");
        manager.SetActive(false);
        var run = manager.AddComponent<RunManager>();
        run.levels.Add(level);
        manager.SetActive(true);
        return run;
    }

    /// <summary>Spawns the club level's first start room as the level generator does, then runs frames
    /// until its music plays or 11 s have passed.</summary>
    public static GameObject Spawn()
    {
        var club = RunManager.instance.levels.Single(l => l.name == "Level - Manor Club");
        var room = UnityEngine.Object.Instantiate(club.StartRooms[0].Prefab);
        for (var time = 0f; !Music(room).isPlaying && time < 11f; time += Time.unscaledDeltaTime)
        {
            Time.RunFrame();
        }
        return room;
    }

    public static AudioSource Music(GameObject room) => room.transform.Find("Audio Source")!.GetComponent<AudioSource>()!;

    public static void Print(GameObject room)
    {
        Print(room.transform, "");
        var music = Music(room);
        Console.WriteLine($"music: clip '{music.clip?.name}', playing {music.isPlaying}, mixer group {music.outputAudioMixerGroup?.name ?? "none"}");
    }

    private static void Print(Transform transform, string indent)
    {
        Console.WriteLine(indent + transform.name);
        for (var i = 0; i < transform.childCount; i++)
        {
            Print(transform.GetChild(i), indent + "  ");
        }
    }

    public static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }
}
