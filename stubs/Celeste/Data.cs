// Stand-in for the game's area and map data, and for the loading of content at boot: dialog, maps
// (plain JSON files here, where the game has its own binary format) and the atlases' folders.
// Not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public enum AreaMode { Normal, BSide, CSide }

public readonly record struct EntityID(string Level, int ID);

public struct PlayerInventory
{
    public int Dashes;
    public bool NoRefills;
}

public readonly struct AreaKey
{
    public readonly int ID;
    public readonly AreaMode Mode;
    public AreaKey(int id, AreaMode mode = AreaMode.Normal) { ID = id; Mode = mode; }
    public string SID => AreaData.Get(ID).SID;
}

public class CheckpointData
{
    public string Level;
}

public class ModeProperties
{
    public MapData MapData;
    public string Path;
    public CheckpointData[] Checkpoints;
    public PlayerInventory Inventory;
}

public class AreaData
{
    public static readonly List<AreaData> Areas = new();
    public string SID, Name, LevelSet;
    public int ID;
    public ModeProperties[] Mode = new ModeProperties[3];

    public static AreaData Get(string sid) => Areas.FirstOrDefault(a => a.SID == sid);
    public static AreaData Get(int id) => Areas.FirstOrDefault(a => a.ID == id);
}

public class MapData
{
    public readonly List<LevelData> Levels = new();
    public LevelData Get(string name) => Levels.FirstOrDefault(l => l.Name == name);
    /// <summary>The room that holds a point of the map, if any.</summary>
    public LevelData GetAt(Vector2 at) => Levels.FirstOrDefault(l => l.Bounds.Contains((int)Math.Floor(at.X), (int)Math.Floor(at.Y)));
}

public class LevelData
{
    public string Name;
    public Rectangle Bounds;
    public readonly List<EntityData> Entities = new();
    /// <summary>
    /// Built anew on each read from the room's "player" entities, so changes to the returned list
    /// are lost, unlike the game's LevelData, which keeps one Spawns list per room.
    /// </summary>
    public List<Vector2> Spawns => Entities.Where(e => e.Name == "player").Select(e => e.Position + new Vector2(Bounds.X, Bounds.Y)).ToList();
}

public class EntityData
{
    public string Name;
    public int ID;
    public LevelData Level;
    public Vector2 Position;
    public Dictionary<string, object> Values;
    public Vector2[] Nodes;

    public bool Bool(string key, bool defaultValue = false) => Values != null && Values.TryGetValue(key, out var v) ? Convert.ToBoolean(v) : defaultValue;
    public int Int(string key, int defaultValue = 0) => Values != null && Values.TryGetValue(key, out var v) ? Convert.ToInt32(v) : defaultValue;
}

/// <summary>Loads the game's content and the installed mods' at boot.</summary>
public static class Content
{
    private static readonly string[] SideSuffix = { "", "-B", "-C" };

    /// <summary>game: the game's Content folder; mods: each installed mod's folder (with its everest.yaml).</summary>
    public static void Load(string game, IEnumerable<string> mods)
    {
        Dialog.Load(Path.Combine(game, "Dialog", "English.txt"));
        Atlas.Roots.Add(game);
        var maps = new List<(string Sid, int Side, string File, EverestModuleMetadata Mod)>();
        foreach (var file in MapFiles(Path.Combine(game, "Maps")))
            maps.Add(Split(file.Rel, file.Path, null));
        foreach (var dir in mods)
        {
            var mod = new EverestModuleMetadata { Name = ModName(dir) };
            Dialog.Load(Path.Combine(dir, "Dialog", "English.txt"));
            Atlas.Roots.Add(dir);
            foreach (var file in MapFiles(Path.Combine(dir, "Maps")))
            {
                maps.Add(Split(file.Rel, file.Path, mod));
                Everest.Content.Map["Maps/" + file.Rel] = new ModAsset { Source = new ModContent { Mod = mod } };
            }
        }
        // Vanilla areas keep the number their SID starts with; mod areas follow in SID order.
        int next = 0;
        foreach (var group in maps.GroupBy(m => m.Sid).OrderBy(g => g.First().Mod != null).ThenBy(g => g.Key, StringComparer.Ordinal))
        {
            bool vanilla = group.First().Mod == null;
            string levelSet = vanilla ? "Celeste" : group.Key[..Math.Max(0, group.Key.LastIndexOf('/'))];
            int id = vanilla ? int.Parse(new string(group.Key.Split('/')[1].TakeWhile(char.IsDigit).ToArray())) : next;
            next = Math.Max(next, id + 1);
            var area = new AreaData { SID = group.Key, ID = id, LevelSet = levelSet, Name = group.Key.Replace('/', '_').Replace('-', '_') };
            foreach (var m in group)
                area.Mode[m.Side] = ReadMode(m.File, group.Key + SideSuffix[m.Side]);
            AreaData.Areas.Add(area);
        }
    }

    private static IEnumerable<(string Rel, string Path)> MapFiles(string dir) => !Directory.Exists(dir) ? Enumerable.Empty<(string, string)>()
        : Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
            .Select(f => (Path.GetRelativePath(dir, f)[..^5].Replace('\\', '/'), f));

    private static (string, int, string, EverestModuleMetadata) Split(string rel, string file, EverestModuleMetadata mod)
    {
        int side = rel.EndsWith("-B") ? 1 : rel.EndsWith("-C") ? 2 : 0;
        return (side == 0 ? rel : rel[..^2], side, file, mod);
    }

    private static string ModName(string dir)
    {
        var line = File.ReadLines(Path.Combine(dir, "everest.yaml")).First(l => l.TrimStart('-', ' ').StartsWith("Name:"));
        return line[(line.IndexOf(':') + 1)..].Trim();
    }

    /// <summary>
    /// A map file: {"dashes": n, "checkpoints": [room, ...], "rooms": [{"name", "x", "y", "w", "h",
    /// "entities": [[name, id, x, y, {values}], ...]}]}, positions relative to the room.
    /// </summary>
    private static ModeProperties ReadMode(string file, string path)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        var root = doc.RootElement;
        var map = new MapData();
        foreach (var r in root.GetProperty("rooms").EnumerateArray())
        {
            var level = new LevelData
            {
                Name = r.GetProperty("name").GetString(),
                Bounds = new Rectangle(r.GetProperty("x").GetInt32(), r.GetProperty("y").GetInt32(), r.GetProperty("w").GetInt32(), r.GetProperty("h").GetInt32()),
            };
            foreach (var e in r.GetProperty("entities").EnumerateArray())
            {
                var a = e.EnumerateArray().ToArray();
                // An entity's Nodes are always left empty here, where the game reads each entity's
                // nodes from the map.
                level.Entities.Add(new EntityData
                {
                    Name = a[0].GetString(), ID = a[1].GetInt32(), Level = level,
                    Position = new Vector2(a[2].GetSingle(), a[3].GetSingle()),
                    Values = a.Length > 4 ? a[4].EnumerateObject().ToDictionary(p => p.Name, p => Value(p.Value)) : new(),
                    Nodes = Array.Empty<Vector2>(),
                });
            }
            map.Levels.Add(level);
        }
        return new ModeProperties
        {
            MapData = map, Path = path,
            Checkpoints = root.TryGetProperty("checkpoints", out var cps) ? cps.EnumerateArray().Select(c => new CheckpointData { Level = c.GetString() }).ToArray() : null,
            Inventory = new PlayerInventory { Dashes = root.TryGetProperty("dashes", out var d) ? d.GetInt32() : 1 },
        };
    }

    private static object Value(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => v.TryGetInt32(out var i) ? i : v.GetSingle(),
        _ => v.ToString(),
    };
}
