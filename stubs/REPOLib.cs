// Stand-in for REPOLib: level content and the registration of a level into the game's run, with only
// what this mod calls.
using System.Collections.Generic;
using System.Linq;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class LevelContent : ScriptableObject
    {
        [SerializeField] private Level _level = null!;
        [SerializeField] private List<GameObject> _startRooms = new();

        public Level Level => _level;

        public List<GameObject> StartRooms => _startRooms;
    }
}

namespace REPOLib.Modules
{
    public static class Levels
    {
        /// <summary>
        /// Gives the level the content's start rooms and module lists (this content holds no modules),
        /// then adds it to the run's levels.
        /// </summary>
        public static void RegisterLevel(LevelContent levelContent)
        {
            var level = levelContent.Level;
            level.StartRooms = levelContent.StartRooms.Select(r => new PrefabRef { Prefab = r }).ToList();
            foreach (var field in typeof(Level).GetFields().Where(f => f.Name.StartsWith("Modules")))
                field.SetValue(level, new List<PrefabRef>());
            RunManager.instance.levels.Add(level);
        }
    }
}
