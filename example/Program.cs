// The start: the mod loader's part for this one mod (make the module, load its saved settings or
// new ones, call Load), then the game stand-in from the main menu in a window.
using System;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.TheoGuessr;
using Monocle;

namespace TheoGuessr.Start;

public static class Program
{
    /// <summary>The repository's root: the mod's own folder, the one that holds everest.yaml.</summary>
    public static string Root()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "everest.yaml"))) dir = dir.Parent;
        return dir.FullName;
    }

    /// <summary>Content, then the mod; game is where saves, the album and the log go.</summary>
    public static TheoGuessrModule Boot(string game)
    {
        string root = Root();
        Everest.PathGame = game;
        Directory.CreateDirectory(game);
        Content.Load(Path.Combine(root, "stubs", "Content"),
            Directory.GetDirectories(Path.Combine(root, "stubs", "Mods")).OrderBy(d => d).Append(root));
        var module = new TheoGuessrModule();
        module.Metadata.Name = "TheoGuessr";
        module.LoadSettings();
        module.Load();
        return module;
    }

    public static void Main(string[] args)
    {
        Boot(Environment.GetEnvironmentVariable("THEOGUESSR_GAME") ?? Path.Combine(Root(), "game"));
        using var engine = new Engine(1280, 720, () => new OverworldLoader(Overworld.StartMode.MainMenu));
        engine.Run();
    }
}
