using System;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.TheoGuessr;

/// <summary>
/// One map in one game mode.
/// </summary>
public class ChapterRef {
    /// <summary>SID.</summary>
    public string SID;
    public AreaMode Mode;
    /// <summary>The map's level set.</summary>
    public string LevelSet;
    public string Mod;
    /// <summary>Part of the base game's level set.</summary>
    public bool Vanilla;
    /// <summary>The vanilla area ID; 7 is the summit. −1 for modded.</summary>
    public int VanillaId;
    public int Berries;
    public PoolLine Line;

    public string Key => $"{SID}|{(int)Mode}";
    public AreaData Area => AreaData.Get(SID);

    public string Label {
        get {
            string name = Dialog.Clean(Area.Name);
            // Vanilla area 9 is labelled as chapter 8.
            if (Vanilla) return $"{(VanillaId == 9 ? 8 : VanillaId)}. {name}";
            // Modded maps get their A/B/C suffix when they have more than one side.
            bool hasSides = Area.Mode.Count(m => m?.MapData != null) > 1;
            // Mode 0, 1, 2 gives suffix A, B, C.
            return hasSides ? $"{name} {(char)('A' + (int)Mode)}" : name;
        }
    }
}

/// <summary>
/// A pool line: one collab level set, or a single map.
/// </summary>
public class PoolLine {
    public string Key;
    public string Label;
    public string Mod;
    public List<ChapterRef> Chapters = new();

    public bool IsSummit => Chapters.Count == 1 && Chapters[0].VanillaId == ChapterList.Summit;
}

public static class ChapterList {
    public const string Celeste = "Celeste";
    public const int Summit = 7;

    /// <summary>Entity names counted as strawberries.</summary>
    public static readonly HashSet<string> BerryNames = new() {
        "strawberry",
        "SorbetHelper/ReturnBerry",
    };

    /// <summary>
    /// A berry flagged "moon" is not counted, even under a listed entity name.
    /// </summary>
    public static bool IsBerry(EntityData e) => BerryNames.Contains(e.Name) && !e.Bool("moon", false);

    private static List<ChapterRef> all;
    private static List<PoolLine> lines;

    /// <summary>
    /// Both lists are filled by one Scan on first access of either, and are never rebuilt
    /// afterwards.
    /// </summary>
    public static List<ChapterRef> All { get { if (all == null) Scan(); return all; } }
    public static List<PoolLine> Lines { get { if (lines == null) Scan(); return lines; } }
    public static List<ChapterRef> Vanilla => All.Where(c => c.Vanilla).ToList();
    public static List<string> Mods => Lines.Select(l => l.Mod).Distinct().OrderBy(m => m == Celeste ? 0 : 1).ThenBy(ModLabel).ToList();

    /// <summary>Qualifying maps: one per map per mode that has berries. Collabs with lobbies are grouped by level set, every other map is its own line.</summary>
    private static void Scan() {
        all = new List<ChapterRef>();
        foreach (var area in AreaData.Areas) {
            for (int mode = 0; mode < area.Mode.Length; mode++) {
                var data = area.Mode[mode]?.MapData;
                if (data == null) continue;
                // Only maps with at least one counted berry become a ChapterRef.
                int total = data.Levels.Sum(l => l.Entities.Count(IsBerry));
                if (total == 0) continue;
                bool vanilla = area.LevelSet == Celeste;
                all.Add(new ChapterRef {
                    SID = area.SID,
                    Mode = (AreaMode)mode,
                    LevelSet = area.LevelSet,
                    Mod = vanilla ? Celeste : ModOf(area, mode),
                    Vanilla = vanilla,
                    VanillaId = vanilla ? area.ID : -1,
                    Berries = total,
                });
            }
        }

        // Mods that ship a lobbies level set count as collabs.
        var collabsOwnLobby = new HashSet<string>(AreaData.Areas.Where(a => a.LevelSet.EndsWith("/0-Lobbies")).Select(a => ModOf(a, 0)));

        lines = new List<PoolLine>();
        foreach (var c in all) {
            bool own = collabsOwnLobby.Contains(c.Mod);
            // One line per level set for collabs, one line per map otherwise.
            string key = own ? "lobby:" + c.LevelSet : c.Key;
            // A linear lookup, so building the lines is quadratic in the number of chapters.
            var line = lines.FirstOrDefault(l => l.Key == key);
            if (line == null) {
                // The line takes its Mod and Label from its first chapter. A collab line is named
                // after the level set.
                line = new PoolLine { Key = key, Mod = c.Mod, Label = own ? LevelSetLabel(c.LevelSet) : c.Label };
                lines.Add(line);
            }
            line.Chapters.Add(c);
            c.Line = line;
        }

        Logger.Log(LogLevel.Info, "TheoGuessr", $"Chapters: {all.Count(c => c.Vanilla)} vanilla, {all.Count(c => !c.Vanilla)} modded; {lines.Count} lines in {lines.Select(l => l.Mod).Distinct().Count()} mods ({collabsOwnLobby.Count} collabs)");
    }

    /// <summary>The Everest mod that owns this area, found by asking Everest which mod ships its map file.</summary>
    private static string ModOf(AreaData area, int mode) {
        // Falls back to the SID when the mode has no path.
        string map = "Maps/" + (area.Mode[mode]?.Path ?? area.SID);
        if (Everest.Content.TryGet(map, out ModAsset asset, false) && asset?.Source?.Mod?.Name is { } owner)
            return owner;
        // When Everest knows no owning mod, the first segment of the level set is used, e.g.
        // "Foo/Bar" gives "Foo".
        return area.LevelSet.Split('/')[0];
    }

    public static string LevelSetLabel(string levelSet) {
        // Dialog keys use '_' where the level set has '/'. An unknown key shows the raw level set.
        string key = levelSet.Replace('/', '_');
        return Dialog.Has(key) ? Dialog.Clean(key) : levelSet;
    }

    /// <summary>A mod's display name: its level set's name when it has just one, otherwise the mod's name.</summary>
    public static string ModLabel(string mod) {
        if (mod == Celeste) return Celeste;
        var pages = All.Where(c => c.Mod == mod).Select(c => c.LevelSet).Distinct().ToList();
        // A mod with a single level set shows that level set's name.
        return pages.Count == 1 ? LevelSetLabel(pages[0]) : mod;
    }
}
