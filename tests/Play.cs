using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod.TheoGuessr;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheoGuessr.Tests;

/// <summary>Boots the start once (under xvfb-run) and plays it frame by frame, holding keys as a player would.</summary>
public static class Play
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "theoguessr-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly HashSet<Keys> held = new();
    private static Engine engine;

    public static TheoGuessrSettings S => TheoGuessrModule.Settings;
    public static Level CurrentLevel => Engine.Scene as Level;
    public static Player ThePlayer => CurrentLevel?.Tracker.GetEntity<Player>();
    public static Overworld World => Engine.Scene as Overworld;
    public static TextMenu Menu => Engine.Scene.Entities.FindAll<TextMenu>().LastOrDefault();

    /// <summary>New settings and files, at the main menu.</summary>
    public static void Fresh(Action<TheoGuessrSettings> set = null)
    {
        if (engine == null)
        {
            Start.Program.Boot(Dir);
            Input.Source = () => new KeyboardState(held.ToArray());
            engine = new Engine(640, 360, () => new OverworldLoader(Overworld.StartMode.MainMenu));
            engine.RunOneFrame();
        }
        if (Hunt.Active) Hunt.Stop();
        Hunt.ReturnToAlbum = false;
        foreach (var d in new[] { "theoguessr-album", "theoguessr-debug", "Saves" })
            if (Directory.Exists(Path.Combine(Dir, d))) Directory.Delete(Path.Combine(Dir, d), true);
        TheoGuessrModule.Instance._Settings = new TheoGuessrSettings();
        set?.Invoke(S);
        Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu);
        Frames(2);
        Until(() => World?.GetUI<OuiMainMenu>().Selected == true);
    }

    public static void Frames(int n) { for (int i = 0; i < n; i++) engine.Frame(); }

    public static void Until(Func<bool> done, int max = 3000)
    {
        for (int i = 0; i < max && !done(); i++) engine.Frame();
        Assert.True(done(), "did not happen in time");
    }

    public static void Press(Keys key)
    {
        held.Add(key); engine.Frame();
        held.Remove(key); engine.Frame();
    }

    public static void Hold(Keys key, int frames) { held.Add(key); Frames(frames); held.Remove(key); }

    public static void Type(string text) { foreach (char c in text) Engine.Type(c); }

    /// <summary>From the main menu to the mod's screen, ready for input.</summary>
    public static OuiTheoGuessr OpenScreen()
    {
        Press(Keys.Down); Press(Keys.Enter);
        Until(() => World.GetUI<OuiTheoGuessr>()?.Selected == true && Menu.Focused);
        return World.GetUI<OuiTheoGuessr>();
    }

    public static string Label(TextMenu.Item item) => item switch
    {
        TextMenu.Button b => b.Label,
        TextMenu.Option<bool> o => o.Label,
        TextMenu.Option<int> o => o.Label,
        _ => "",
    };

    /// <summary>Moves the cursor down (or up) to the row whose label starts with the text.</summary>
    public static TextMenu.Item Row(string label)
    {
        var target = Menu.Items.First(i => Label(i).StartsWith(label));
        for (int i = 0; i < 60 && Menu.Current != target; i++) Press(Menu.IndexOf(target) > Menu.Selection ? Keys.Down : Keys.Up);
        Assert.Same(target, Menu.Current);
        return target;
    }

    /// <summary>Starts the run from the mod's screen and waits for the first hunt.</summary>
    public static void StartRun()
    {
        OpenScreen();
        Row("Start"); Press(Keys.Enter);
        Until(() => Hunt.Active && Hunt.State == Hunt.Phase.Hunt && ThePlayer?.StateMachine.State == Player.StNormal);
    }

    /// <summary>Walks onto the target berry (a jump of the player to its spot) and waits until it is collected.</summary>
    public static void CollectTarget()
    {
        Until(() => Hunt.State == Hunt.Phase.Hunt && ThePlayer?.StateMachine.State == Player.StNormal);
        int found = Hunt.Splits.Count;
        ThePlayer.Position = Hunt.Current.Pos;
        Until(() => Hunt.Splits.Count > found);
    }

    /// <summary>Past the countdown to the next berry's hunt.</summary>
    public static void NextBerry() => Until(() => Hunt.State == Hunt.Phase.Hunt && ThePlayer?.StateMachine.State == Player.StNormal && Hunt.Splits.Count == Hunt.Index);
}
