/*
 * Registers the mod with Everest and connects the THEOGUESSR_MENU button on the main menu to the
 * mod's overworld screens, which are created on demand. It also holds the persisted settings. Load
 * and Unload attach and detach the same two handlers as a pair. Hunt asks for a return to the
 * album through its ReturnToAlbum flag, and the overworld update hook carries that out once the
 * main menu is showing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.TheoGuessr;

public class TheoGuessrModule : EverestModule
{
    public static TheoGuessrModule Instance { get; private set; }
    public override Type SettingsType => typeof(TheoGuessrSettings);
    /// <summary>
    /// Casts the instance's _Settings, so it depends on the constructor having set Instance.
    /// </summary>
    public static TheoGuessrSettings Settings => (TheoGuessrSettings)Instance._Settings;

    public TheoGuessrModule() { Instance = this; }

    public override void Load() {
        Hunt.Load();
        Everest.Events.MainMenu.OnCreateButtons += OnCreateButtons;
        On.Celeste.Overworld.Update += OnOverworldUpdate;
    }
    public override void Unload() {
        Hunt.Unload();
        Everest.Events.MainMenu.OnCreateButtons -= OnCreateButtons;
        On.Celeste.Overworld.Update -= OnOverworldUpdate;
    }

    private static void OnCreateButtons(OuiMainMenu menu, List<MenuButton> buttons) {
        var btn = new MainMenuSmallButton("THEOGUESSR_MENU", "menu/theoguessr",
            menu, Vector2.Zero, Vector2.Zero, () => OpenMenu(menu.Overworld));
        // Math.Min puts the button second, or first when the list is empty, so Insert stays in
        // range.
        buttons.Insert(Math.Min(1, buttons.Count), btn);
    }

    private static void OpenMenu(Overworld overworld) {
        Ensure<OuiTheoGuessr>(overworld);
        overworld.Goto<OuiTheoGuessr>();
    }

    /// <summary>
    /// Adds the screen only when GetUI finds none, so repeated calls never duplicate it. Adding it
    /// both as an entity and to UIs lets Goto find it. It starts hidden.
    /// </summary>
    public static void Ensure<T>(Overworld overworld) where T : Oui, new() {
        if (overworld.GetUI<T>() is not null) return;
        var ui = new T { Visible = false };
        overworld.Add(ui); overworld.UIs.Add(ui);
    }

    // once we're back at the main menu, open the album if the Hunt queued a return there
    private static void OnOverworldUpdate(On.Celeste.Overworld.orig_Update orig, Overworld self) {
        // The original update runs first, so the checks below see this frame's state.
        orig(self);
        // Waiting for Next to be null keeps the album from interrupting a transition still in
        // progress.
        if (Hunt.ReturnToAlbum && self.Current is OuiMainMenu && self.Next == null) {
            Hunt.ReturnToAlbum = false;
            Ensure<OuiTheoGuessr>(self); Ensure<OuiAlbum>(self);
            self.Goto<OuiAlbum>();
        }
    }
}

public class TheoGuessrSettings : EverestModuleSettings
{
    [SettingIgnore] public int Length { get; set; } = 5;
    [SettingIgnore] public int Minutes { get; set; } = 10;
    [SettingIgnore] public int Mode { get; set; }
    [SettingIgnore] public int SeriesMinutes { get; set; }
    [SettingIgnore] public int Dashes { get; set; } = 2;
    [SettingIgnore] public int Camera { get; set; } = 7;
    [SettingIgnore] public bool Golden { get; set; }
    [SettingIgnore] public long LastRun { get; set; }
    /// <summary>
    /// SeedCode.Apply removes "Celeste" and re-inserts it at index 0 only when the decoded chapter
    /// mask is nonzero.
    /// </summary>
    [SettingIgnore] public List<string> EnabledMods { get; set; } = new List<string> { "Celeste" };
    [SettingIgnore] public List<string> DisabledLines { get; set; } = new List<string>();
    [SettingIgnore] public List<int> DisabledChapters { get; set; } = new List<int>();
    [SettingIgnore] public List<string> EnabledLevelSets { get; set; } = new List<string>();
    [SettingIgnore] public List<string> DisabledModChapters { get; set; } = new List<string>();
    [SettingIgnore] public Dictionary<string, long> Records { get; set; } = new Dictionary<string, long>();
    [SettingIgnore] public bool HasSeed { get; set; }
    [SettingIgnore] public uint Seed { get; set; }
    public bool Debug { get; set; }
    [SettingIgnore] public string LastCode { get; set; } = "";
}
