/*
 * Saves a level's twelve module list fields by name into fresh lists, and writes those lists back
 * onto a level. Both sides use reflection on public Level fields. A null list is saved as an empty
 * one, so Restore sets an empty list in its place.
 */
using System.Collections.Generic;
using System.Linq;

namespace ManorClubbingRevived;

// Copies a level's module lists and writes them back onto another level.
internal static class ModuleLists
{
    private static readonly string[] Fields =
    [
        "ModulesNormal1", "ModulesPassage1", "ModulesDeadEnd1", "ModulesExtraction1",
        "ModulesNormal2", "ModulesPassage2", "ModulesDeadEnd2", "ModulesExtraction2",
        "ModulesNormal3", "ModulesPassage3", "ModulesDeadEnd3", "ModulesExtraction3",
    ];

    public static Dictionary<string, List<PrefabRef>> Snapshot(Level level)
    {
        return Fields.ToDictionary(f => f, f => new List<PrefabRef>(Get(level, f) ?? new List<PrefabRef>()));
    }

    public static void Restore(Level level, Dictionary<string, List<PrefabRef>> saved)
    {
        foreach (var entry in saved)
        {
            typeof(Level).GetField(entry.Key)!.SetValue(level, entry.Value);
        }
    }

    private static List<PrefabRef>? Get(Level level, string field)
    {
        return (List<PrefabRef>?)typeof(Level).GetField(field)!.GetValue(level);
    }
}
