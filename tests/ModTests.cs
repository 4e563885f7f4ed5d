/*
 * xUnit tests that load the mod through the Host helpers into a new temporary game folder for each
 * test instance, then check config binding, the song scan, level registration, start-room building
 * and which clip each spawned club room plays. The constructor sends console output into _log so
 * tests can assert on log lines. It also re-arms the Awake patch's static _done flag and clears
 * the static audio manager and Photon state, since these persist across tests, which is why
 * parallel runs are disabled. Write puts files under the folder's BepInEx directory, and Game
 * writes an [Audio] config and song files before loading and starting with Manor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ManorClubbingRevived;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using Xunit;

// The mod keeps static state: the config entries, the song list and the patch's _done.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManorClubbingRevived.Tests;

/// <summary>
/// Holds one reference of each kind that StartRoomBuilder.Build is expected to re-point on the
/// copy: a GameObject, a serialized private Transform, a component, an array and a generic list.
/// </summary>
public class Wiring : MonoBehaviour
{
    public GameObject? intoOld;
    [SerializeField] internal Transform? intoDonor;
    public Marker? secondMarker;
    public Transform[] entries = [];
    public List<GameObject> list = new();
}

/// <summary>
/// An empty component, added twice to each truck so the build test can check that a reference to
/// the old truck's second Marker ends up at the second Marker of the built truck.
/// </summary>
public class Marker : MonoBehaviour
{
}

public class ModTests
{
    private readonly StringWriter _log = new();
    private readonly string _game = Directory.CreateTempSubdirectory().FullName;

    public ModTests()
    {
        Console.SetOut(_log);
        Rearm();
        AudioManager.instance = null;
        PhotonNetwork.CurrentRoom = null;
        PhotonNetwork.IsMasterClient = false;
    }

    /// <summary>
    /// Sets the patch's private static _done back to false by reflection;
    /// RegistrationLogsAndSkipsWhatIsMissing calls it between StartGame calls so that each new
    /// RunManager is expected to trigger registration again.
    /// </summary>
    private static void Rearm() =>
        typeof(RunManagerAwakePatch).GetField("_done", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);

    /// <summary>
    /// Missing folders are created first, so any path below BepInEx can be written.
    /// </summary>
    private string Write(string relative, string text)
    {
        var path = Path.Combine(_game, "BepInEx", relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    // Loads the mod with this config and songs, then starts the game with Manor.
    private void Game(string config, params string[] songs)
    {
        // Every song file holds the same placeholder text; the web request stub only reads it and
        // the clip it yields is blank.
        Write("config/Obdabex.ManorClubbingRevived.cfg", "[Audio]\n" + config);
        foreach (var song in songs) Write("plugins/Pack/ManorClubSongs/" + song, "sound");
        Host.Load(_game);
        Host.StartGame(Host.Manor());
    }

    /// <summary>
    /// Gives null for a source that is not playing, so asserting the clip name also checks that the
    /// music started.
    /// </summary>
    private static AudioClip? Clip(GameObject room) => Host.Music(room).isPlaying ? Host.Music(room).clip : null;

    [Fact]
    public void LoadingBindsConfigScansSongsAndPatchesRunManager()
    {
        // CustomSongChance = 5 is expected to read back as 1, so the bound entry tops out there;
        // the # line must be skipped as a comment.
        var cfg = Write("config/Obdabex.ManorClubbingRevived.cfg", "[Audio]\n# note\nMixClubMusic = true\nCustomSongChance = 5\n");
        Write("plugins/Pack/ManorClubSongs/One.ogg", "sound");
        Host.Load(_game);
        Assert.True(Plugin.MixClubMusic.Value);
        Assert.Equal(1f, Plugin.CustomSongChance.Value);
        Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "manorclub.bundle"), Plugin.BundlePath);
        Assert.True(File.Exists(Plugin.BundlePath));
        Assert.Equal(["One"], SongLibrary.Names);
        Assert.Contains("[Info   :ManorClubbingRevived] ManorClubbingRevived 1.1.0 loaded, bundle: ", _log.ToString());

        // A RunManager woken with no Manor level in its list must make the patch log the abort
        // message.
        new GameObject("Run Manager").AddComponent<RunManager>();
        Assert.Contains("Vanilla Manor level not found, aborting.", _log.ToString());

        // With the config file gone, reloading must give the defaults, false and 0.5.
        File.Delete(cfg);
        Host.Load(_game);
        Assert.False(Plugin.MixClubMusic.Value);
        Assert.Equal(0.5f, Plugin.CustomSongChance.Value);
    }

    [Fact]
    public void ScanFindsSongsAtAnyDepthAnyCaseKeepingOneOfEachName()
    {
        // Only files in folders named ManorClubSongs count, at any depth: notes.txt and delta.ogg
        // (in a folder named songs) are left out, and Beta.OGG and BETA.wav clash ignoring case,
        // so three names remain and one duplicate is logged.
        Write("plugins/a/ManorClubSongs/Beta.OGG", "sound");
        Write("plugins/a/ManorClubSongs/notes.txt", "text");
        Write("plugins/x/y/ManorClubSongs/alpha.Mp3", "sound");
        Write("plugins/x/y/ManorClubSongs/BETA.wav", "sound");
        Write("plugins/x/songs/delta.ogg", "sound");
        Write("plugins/c/ManorClubSongs/charlie.wav", "sound");
        Host.Load(_game);
        Assert.Equal(["alpha", "beta", "charlie"], SongLibrary.Names.Select(n => n.ToLowerInvariant()));
        Assert.StartsWith("B", SongLibrary.Names[1], StringComparison.OrdinalIgnoreCase);
        Assert.Contains("Duplicate club song '", _log.ToString());
        Assert.Contains("Found 3 extra club songs.", _log.ToString());
    }

    [Fact]
    public void WakingRunManagerRegistersManorClubOnceWithManorsTruckAndModules()
    {
        Host.Load(_game);
        var manor = Host.Manor();
        // Gives each of Level's twelve Modules lists one distinct entry in Manor, so the test can
        // check that the club level ends up with equal lists.
        var modules = typeof(Level).GetFields().Where(f => f.Name.StartsWith("Modules")).ToList();
        foreach (var field in modules)
            ((List<PrefabRef>)field.GetValue(manor)!).Add(new PrefabRef { Prefab = new GameObject(field.Name) });
        var run = Host.StartGame(manor);
        // Awake runs a second time through reflection; the level count staying at 2 shows that the
        // club level is registered only once.
        typeof(RunManager).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(run, null);

        Assert.Equal(2, run.levels.Count);
        var club = run.levels[1];
        Assert.Equal(("Level - Manor Club", "Manor Club", null), (club.name, club.NarrativeName, club.NarrativeNameLocalized));
        Assert.Equal(("Level - Manor", "Manor"), (manor.name, manor.NarrativeName));
        foreach (var field in modules)
        {
            Assert.Single((List<PrefabRef>)field.GetValue(manor)!);
            Assert.Equal((List<PrefabRef>)field.GetValue(manor)!, (List<PrefabRef>)field.GetValue(club)!);
        }
        Assert.Equal(["start_clubbing_1_1", "start_clubbing_2_1", "start_clubbing_2_2"], club.StartRooms.Select(r => r.Prefab.name));
        var room = club.StartRooms[2].Prefab.transform;
        // The third club room keeps its Audio Source first and carries copies of Manor's Truck
        // Run, with view id 1001 and its Truck Screen child, and Extraction Point.
        Assert.Equal(["Audio Source", "Truck Run", "Extraction Point"],
            Enumerable.Range(0, room.childCount).Select(i => room.GetChild(i).name));
        Assert.Equal(1001, room.Find("Truck Run")!.GetComponent<PhotonView>()!.ViewID);
        Assert.NotNull(room.Find("Truck Run/Truck Screen"));
        Assert.Contains("Using vanilla start room 'Start Room - Manor' as truck donor.", _log.ToString());
        Assert.Contains("Registered 'Level - Manor Club' with 3 club start rooms.", _log.ToString());
    }

    [Fact]
    public void RegistrationLogsAndSkipsWhatIsMissing()
    {
        Host.Load(_game);
        var other = ScriptableObject.CreateInstance<Level>();
        other.name = "Level - Arctic";
        Assert.Single(Host.StartGame(other).levels);
        Assert.Contains("[Error  :ManorClubbingRevived] Vanilla Manor level not found, aborting.", _log.ToString());

        Rearm();
        // The real bundle path is kept so a later step can build a cut copy holding only the text
        // before start_clubbing_2_1; one start room then loads and the other two are logged
        // missing.
        var bundle = Plugin.BundlePath;
        Plugin.BundlePath = Path.Combine(_game, "none.bundle");
        Assert.Single(Host.StartGame(Host.Manor()).levels);
        Assert.Contains($"Could not load {Plugin.BundlePath}.", _log.ToString());

        Rearm();
        Plugin.BundlePath = Write("one.bundle", File.ReadAllText(bundle).Split("manorclub/start_clubbing_2_1")[0]);
        var club = Host.StartGame(Host.Manor()).levels[1];
        Assert.Single(club.StartRooms);
        Assert.Contains("Missing 'manorclub/start_clubbing_2_1' in bundle.", _log.ToString());
        Assert.Contains("Missing 'manorclub/start_clubbing_2_2' in bundle.", _log.ToString());
    }

    [Fact]
    public void BuildSwapsInDonorPartsAndPointsReferencesAtThem()
    {
        Host.Load(_game);
        var room = new GameObject("room");
        Host.Child(room, "Audio Source").AddComponent<AudioSource>();
        var oldTruck = Host.Child(room, "Truck Run");
        // The old truck's position must survive the swap, while its children come from the donor:
        // Screen has a donor counterpart and Gone has none.
        oldTruck.transform.localPosition = new Vector3(1, 2, 3);
        Host.Child(oldTruck, "Screen");
        Host.Child(oldTruck, "Gone");
        oldTruck.AddComponent<Marker>();
        var wiring = room.AddComponent<Wiring>();
        wiring.secondMarker = oldTruck.AddComponent<Marker>();
        Host.Child(room, "Extraction Point");
        var lights = Host.Child(room, "Lights");
        var donor = new GameObject("donor");
        var donorTruck = Host.Child(donor, "Truck Run");
        var donorScreen = Host.Child(donorTruck, "Screen");
        donorTruck.AddComponent<Marker>();
        donorTruck.AddComponent<Marker>();
        var donorExit = Host.Child(donor, "Extraction Point");
        // intoOld points into the old truck, intoDonor and list point into the donor, and entries
        // point at one object that disappears (Gone) and one that stays (Lights).
        wiring.intoOld = oldTruck.transform.Find("Screen")!.gameObject;
        wiring.intoDonor = donorExit.transform;
        wiring.entries = [oldTruck.transform.Find("Gone")!, lights.transform];
        wiring.list = [donorScreen];
        var templates = new GameObject("templates");
        templates.SetActive(false);

        // The name list gives the children of room that are expected to be replaced, in place, by
        // the donor's children of the same name.
        var built = StartRoomBuilder.Build(room, donor, templates.transform, ["Truck Run", "Extraction Point"]).transform;

        var truck = built.Find("Truck Run")!;
        var copied = built.GetComponent<Wiring>()!;
        Assert.Equal(["Audio Source", "Truck Run", "Extraction Point", "Lights"],
            Enumerable.Range(0, built.childCount).Select(i => built.GetChild(i).name));
        Assert.Equal(new Vector3(1, 2, 3), truck.localPosition);
        Assert.Null(truck.Find("Gone"));
        Assert.Same(truck.Find("Screen")!.gameObject, copied.intoOld);
        Assert.Same(built.Find("Extraction Point"), copied.intoDonor);
        Assert.Same(truck.GetComponents(typeof(Marker))[1], copied.secondMarker);
        Assert.Equal([built.Find("Lights")!], copied.entries);
        Assert.Equal([truck.Find("Screen")!.gameObject], copied.list);
        // Four fixed references fits the four re-pointed fields (intoOld, intoDonor, secondMarker,
        // list), and one unresolved fits Gone, which is dropped from entries.
        Assert.Contains("room: fixed 4 references, 1 unresolved.", _log.ToString());
        var music = built.Find("Audio Source")!.GetComponent<AudioSource>()!;
        // The built room's music must no longer play on awake, and the ClubSongPicker added to the
        // room must hold that same source.
        Assert.False(music.playOnAwake);
        Assert.Same(music, built.GetComponent<ClubSongPicker>()!.music);

        // With a null donor nothing is swapped, so the old truck's Gone child survives.
        var kept = StartRoomBuilder.Build(room, null, templates.transform, ["Truck Run", "Extraction Point"]).transform;
        Assert.NotNull(kept.Find("Truck Run/Gone"));
    }

    [Fact]
    public void SinglePlayerPlaysAPickedSongFromTheCacheTheSecondTime()
    {
        // Chance 1 with a single song forces Solo; with mixing off by default no group is set, and
        // the second spawn getting the very same clip object shows loaded songs are reused.
        Game("CustomSongChance = 1", "Solo.ogg");
        var first = Host.Spawn();
        Assert.Equal("Solo", Clip(first)?.name);
        Assert.Null(Host.Music(first).outputAudioMixerGroup);
        Assert.Contains("[Info   :ManorClubbingRevived] Club song: Solo", _log.ToString());
        Assert.Same(Clip(first), Clip(Host.Spawn()));
    }

    [Fact]
    public void SinglePlayerKeepsTheRoomsClipWithNoPickOrAFailedLoad()
    {
        // Chance 0 keeps the bundle's clip. Chance 1 with the file deleted after the scan makes
        // loading fail, which is logged as an error while the room's clip is kept.
        Game("CustomSongChance = 0", "Kept.ogg");
        Assert.Equal("club music 1_1", Clip(Host.Spawn())?.name);

        Plugin.CustomSongChance.Value = 1;
        File.Delete(Path.Combine(_game, "BepInEx/plugins/Pack/ManorClubSongs/Kept.ogg"));
        Assert.Equal("club music 1_1", Clip(Host.Spawn())?.name);
        Assert.Contains("[Error  :ManorClubbingRevived] Could not load club song 'Kept': ", _log.ToString());
    }

    [Fact]
    public void MultiplayerClientPlaysTheHostsPick()
    {
        Game("CustomSongChance = 1", "Shared.mp3");
        // As master client in a room, the pick is expected to be stored in the shared room
        // property; the client spawn that follows reads it from the same Room object.
        PhotonNetwork.CurrentRoom = new Room();
        PhotonNetwork.IsMasterClient = true;
        Assert.Equal("Shared", Clip(Host.Spawn())?.name);
        Assert.Equal("0:1001|Shared", PhotonNetwork.CurrentRoom.CustomProperties["ManorClub.Song"]);

        PhotonNetwork.IsMasterClient = false;
        Assert.Equal("Shared", Clip(Host.Spawn())?.name);
    }

    [Fact]
    public void MultiplayerClientPlaysTheOriginalWithoutAUsablePick()
    {
        Game("CustomSongChance = 1", "Here.ogg");
        PhotonNetwork.CurrentRoom = new Room();
        PhotonNetwork.CurrentRoom.CustomProperties["ManorClub.Song"] = "3:1001|Here";
        var room = UnityEngine.Object.Instantiate(RunManager.instance.levels[1].StartRooms[0].Prefab);
        // At 0.02 s a frame, 499 frames is 9.98 s and nothing plays yet; within three more frames,
        // by 10.04 s, the client gives up on the pick, whose leading 3 makes it unusable, and
        // plays the bundle's clip.
        for (var i = 0; i < 499; i++) Time.RunFrame();
        Assert.False(Host.Music(room).isPlaying);
        for (var i = 0; i < 3; i++) Time.RunFrame();
        Assert.Equal("club music 1_1", Clip(room)?.name);
        Assert.Contains("No song pick from host, playing the original.", _log.ToString());

        // A pick in the form the host writes, naming a song not installed on this client, also
        // falls back to the original.
        PhotonNetwork.CurrentRoom.CustomProperties["ManorClub.Song"] = "0:1001|Elsewhere";
        Assert.Equal("club music 1_1", Clip(Host.Spawn())?.name);
        Assert.Contains("Club song 'Elsewhere' not installed here, playing the original.", _log.ToString());
    }

    [Fact]
    public void MixingRoutesUngroupedSourcesToMusicBeforeItPlays()
    {
        // With mixing on, a source without a group is expected to join the audio manager's Music
        // group on instantiation, a source with its own group keeps it, and playback starts only
        // on the next frame.
        Game("MixClubMusic = true");
        var template = RunManager.instance.levels[1].StartRooms[0].Prefab;
        var own = new AudioMixerGroup { name = "Own" };
        Host.Child(template, "Speaker").AddComponent<AudioSource>().outputAudioMixerGroup = own;
        var room = UnityEngine.Object.Instantiate(template);
        Assert.Equal("Music", Host.Music(room).outputAudioMixerGroup?.name);
        Assert.Same(own, room.transform.Find("Speaker")!.GetComponent<AudioSource>()!.outputAudioMixerGroup);
        Assert.False(Host.Music(room).isPlaying);
        Time.RunFrame();
        Assert.True(Host.Music(room).isPlaying);

        // With no audio manager, the music stays ungrouped and the warning names the room clone.
        AudioManager.instance = null;
        Assert.Null(Host.Music(Host.Spawn()).outputAudioMixerGroup);
        Assert.Contains("start_clubbing_1_1(Clone): AudioManager not ready, club music stays unmixed.", _log.ToString());
    }
}
