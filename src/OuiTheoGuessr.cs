/*
 * Builds the mode's main settings menu: run options, seed code controls, per-chapter toggles and
 * per-mod toggles, each writing straight into the module settings S. Option callbacks call Refresh
 * to update Start's disabled state and the seed label. Toggling a mod or applying a seed calls
 * RebuildMenu, which replaces the whole menu and restores the cursor. Seed codes reach ApplyCode
 * from the text dialog through pendingSeed (read in Enter), from the clipboard, or from the last
 * code. Enter slides the menu in from the right, and Leave slides it back out and removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.UI;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.TheoGuessr;

public class OuiTheoGuessr : Oui
{
    /// <summary>
    /// OffScreenX is OnScreenX + 1920, so the menu enters from and exits to the right.
    /// </summary>
    private const float OnScreenX = 960f, OffScreenX = 2880f;
    private static TheoGuessrSettings S => TheoGuessrModule.Settings;
    /// <summary>
    /// Replaced on every Build. start, seedButton and seedItems are reassigned by Build and read by
    /// Refresh.
    /// </summary>
    private TextMenu menu = null!;
    private TextMenu.Button start = null!, seedButton = null!;
    private TextMenu.Item[] seedItems = null!;
    // Set by the OuiModOptionString pushed onto this same Overworld.
    private static string? pendingSeed;

    /// <summary>
    /// Returns a new menu without adding it to the scene; callers add it and position it.
    /// </summary>
    private TextMenu Build()
    {
        Hunt.MigrateSettings();
        var menu = new TextMenu();
        menu.Add(new TextMenu.Header(Dialog.Clean("THEOGUESSR_TITLE")));
        start = new TextMenu.Button(Dialog.Clean("THEOGUESSR_START"));
        start.Pressed(StartRun);
        menu.Add(start);
        var album = new TextMenu.Button(Dialog.Clean("THEOGUESSR_ALBUM"));
        // Saves first, makes sure an OuiAlbum exists, and clears AlbumKey so the album opens on
        // its first chapter with the switch selected.
        album.Pressed(() => { TheoGuessrModule.Instance.SaveSettings(); TheoGuessrModule.Ensure<OuiAlbum>(Overworld!); Hunt.AlbumKey = null; Overworld!.Goto<OuiAlbum>(); });
        menu.Add(album);
        // Shown only when a positive last-run time is stored.
        if (S.LastRun > 0) menu.Add(new TextMenu.SubHeader(Dialog.Clean("THEOGUESSR_LAST") + ": " + Hunt.FormatTime(S.LastRun)));

        var mode = new TextMenu.Option<int>(Dialog.Clean("THEOGUESSR_MODE"));
        mode.Add(Dialog.Clean("THEOGUESSR_MODE_SERIES"), 0, S.Mode == 0);
        mode.Add(Dialog.Clean("THEOGUESSR_MODE_RECORD"), 1, S.Mode == 1);
        mode.Add(Dialog.Clean("THEOGUESSR_MODE_OVERLOAD"), 2, S.Mode == 2);
        menu.Add(mode);

        // Length is editable only in mode 0, over the range 2 to 30.
        var length = new TextMenu.Slider(Dialog.Clean("THEOGUESSR_LENGTH"), i => i.ToString(), 2, 30, S.Length);
        length.Disabled = S.Mode != 0;
        length.Change(v => { S.Length = v; Refresh(); });
        menu.Add(length);
        var minutes = new TextMenu.Option<int>(Dialog.Clean("THEOGUESSR_MINUTES"));
        // The two minute options share a label and only one is visible: minutes in mode 2,
        // seriesMinutes otherwise.
        minutes.Visible = S.Mode == 2; // only one of the two shows at a time
        foreach (int m in SeedCode.Minutes) minutes.Add($"{m} {Dialog.Clean("THEOGUESSR_MIN")}", m, S.Minutes == m);
        minutes.Change(v => { S.Minutes = v; Refresh(); });

        var seriesMinutes = new TextMenu.Option<int>(Dialog.Clean("THEOGUESSR_MINUTES"));
        seriesMinutes.Visible = S.Mode != 2;
        seriesMinutes.Disabled = S.Mode != 0;
        // Value 0 is the "none" entry; the option is editable only in mode 0.
        seriesMinutes.Add(Dialog.Clean("THEOGUESSR_NONE"), 0, S.SeriesMinutes == 0);
        foreach (int m in SeedCode.Minutes) seriesMinutes.Add($"{m} {Dialog.Clean("THEOGUESSR_MIN")}", m, S.SeriesMinutes == m);
        seriesMinutes.Change(v => { S.SeriesMinutes = v; Refresh(); });
        menu.Add(seriesMinutes);
        menu.Add(minutes);
        // Registered after both minute options exist, because it toggles their visibility and
        // disabled state.
        mode.Change(v =>
        {
            S.Mode = v;
            length.Disabled = v != 0;
            minutes.Visible = v == 2;
            seriesMinutes.Visible = v != 2;
            seriesMinutes.Disabled = v != 0;
            Refresh();
        });

        AddSeedItems(menu);
        menu.Add(new TextMenu.OnOff(Dialog.Clean("THEOGUESSR_GOLDEN"), S.Golden).Change(v => { S.Golden = v; Refresh(); }));
        // Its Change handler is attached further down, once the summit toggle has been created.
        var dashes = new TextMenu.Slider(Dialog.Clean("THEOGUESSR_DASHES"), i => i.ToString(), 1, 2, S.Dashes);
        menu.Add(dashes);
        var camera = new TextMenu.Option<int>(Dialog.Clean("THEOGUESSR_CAMERA"));
        foreach (int c in SeedCode.CameraSizes) camera.Add($"{c}x{c}", c, S.Camera == c);
        camera.Change(v => { S.Camera = v; Refresh(); });
        menu.Add(camera);
        menu.Add(new TextMenu.SubHeader(Dialog.Clean("THEOGUESSR_CHAPTERS")));
        var mods = ChapterList.Mods;
        // Only enabled mods get chapter toggles, in ChapterList.Mods order.
        var enabled = mods.Where(S.EnabledMods.Contains).ToList();
        TextMenu.OnOff? summit = null;
        foreach (string mod in enabled)
        {
            // Per-mod subheaders appear only when more than one mod is enabled.
            if (enabled.Count > 1) menu.Add(new TextMenu.SubHeader(ChapterList.ModLabel(mod), false));
            foreach (var line in ChapterList.Lines.Where(l => l.Mod == mod))
            {
                string key = line.Key;
                var opt = new TextMenu.OnOff(line.Label, !S.DisabledLines.Contains(key));
                // Removing first and adding back only when off means repeated toggles do not pile
                // up duplicate keys.
                opt.Change(on => { S.DisabledLines.Remove(key); if (!on) S.DisabledLines.Add(key); Refresh(); });
                // The summit line is locked while Dashes is 1.
                if (line.IsSummit) { summit = opt; opt.Disabled = S.Dashes == 1; }
                menu.Add(opt);
            }
        }
        dashes.Change(v => { S.Dashes = v; if (summit != null) summit.Disabled = v == 1; Refresh(); });
        menu.Add(new TextMenu.SubHeader(Dialog.Clean("THEOGUESSR_MODS")));
        foreach (string mod in mods)
        {
            string m = mod;
            // Enabling a mod changes the chapter list, so the menu is rebuilt with this toggle's
            // label to keep the cursor on it.
            menu.Add(new TextMenu.OnOff(ChapterList.ModLabel(m), S.EnabledMods.Contains(m)).Change(v =>
            {
                S.EnabledMods.Remove(m);
                if (v) S.EnabledMods.Add(m);
                RebuildMenu(ChapterList.ModLabel(m));
            }));
        }

        Refresh();
        return menu;
    }

    // All-or-nothing, so a bad share can't take effect half at a time.
    private static bool ApplyCode(string text)
    {
        // Empty or whitespace clears HasSeed and counts as success.
        if (string.IsNullOrWhiteSpace(text)) { S.HasSeed = false; return true; } // empty = new random, same meaning the menu row has
        // Text that fails to decode returns false before any setting changes.
        if (!SeedCode.TryDecode(text, out var code)) return false;
        // Apply, then restore this snapshot if the resulting pool doesn't match the code.
        var saved = (S.HasSeed, S.Seed, new List<string>(S.EnabledMods), new List<string>(S.DisabledLines));
        SeedCode.Apply(code, S);
        // Compares the pool built from the applied settings against the hash stored in the code.
        if (SeedCode.Hash(Hunt.SeedPool()) != code.PoolHash)
        {
            (S.HasSeed, S.Seed, S.EnabledMods, S.DisabledLines) = saved;
            return false; // the pasted target set no longer matches what the code was generated against
        }
        return true;
    }

    /// <summary>
    /// The code bundles the current seed with a hash of the current pool.
    /// </summary>
    private static string CurrentCode() => SeedCode.Encode(SeedCode.FromSettings(S.Seed, Hunt.SeedPool()));

    private void AddSeedItems(TextMenu menu)
    {
        // The label is filled in by Refresh.
        seedButton = new TextMenu.Button("");
        // Reuse the mod options string dialog; it comes back to this screen when done.
        seedButton.Pressed(() =>
        {
            // The dialog opens prefilled with the current code, or empty when no seed is set.
            string current = S.HasSeed ? CurrentCode() : "";
            Overworld!.Goto<OuiModOptionString>().Init<OuiTheoGuessr>(current, v => pendingSeed = v, 14);
        });
        menu.Add(seedButton);

        var paste = new TextMenu.Button(Dialog.Clean("THEOGUESSR_SEED_PASTE"));
        // Clipboard text is read through SDL and validated like any other code.
        paste.Pressed(() => TryApplySeed(SDL2.SDL.SDL_GetClipboardText()));
        menu.Add(paste);

        var repeat = new TextMenu.Button(Dialog.Clean("THEOGUESSR_SEED_REPEAT") + ": " + S.LastCode);
        repeat.Disabled = string.IsNullOrEmpty(S.LastCode);
        repeat.Pressed(() => TryApplySeed(S.LastCode));
        menu.Add(repeat);

        var copy = new TextMenu.Button(Dialog.Clean("THEOGUESSR_SEED_COPY"));
        copy.Disabled = string.IsNullOrEmpty(S.LastCode);
        copy.Pressed(() => { SDL2.SDL.SDL_SetClipboardText(S.LastCode); Audio.Play(SFX.ui_main_button_select); });
        menu.Add(copy);

        // Order matters: Refresh treats indices 2 and 3 as Repeat and Copy.
        seedItems = new TextMenu.Item[] { seedButton, paste, repeat, copy };
    }

    private void TryApplySeed(string text)
    {
        // On failure ApplyCode has left the settings as they were, so only the invalid sound
        // plays.
        if (!ApplyCode(text)) { Audio.Play(SFX.ui_main_button_invalid); return; }
        Audio.Play(SFX.ui_main_button_select);
        TheoGuessrModule.Instance.SaveSettings();
        // Rebuilt because an applied code can change the seed label and the enabled chapters and
        // mods.
        RebuildMenu();
    }

    // Rebuilding moves the row under the cursor unless we put it back.
    // Rebuild loses the row that started it (rerolling the code deletes the button, resetting the
    // mod list puts its chapters elsewhere), so we look the row up afterwards instead of hoping
    // the old index still means something.
    private void RebuildMenu(string? keepLabel = null)
    {
        // Without a label, or if the label is not found, the old index is clamped and walked up,
        // then down, to the nearest hoverable row. Example: index 12 in a menu now holding 10
        // items becomes 9, then steps back past any headers.
        int was = menu.Selection;
        menu.RemoveSelf();
        menu = Build();
        menu.X = OnScreenX;
        int at = keepLabel == null ? -1 : menu.Items.FindLastIndex(i =>
            (i is TextMenu.Option<bool> o && o.Label == keepLabel) || (i is TextMenu.Button b && b.Label == keepLabel));
        if (at < 0)
        {
            at = Calc.Clamp(was, 0, menu.Items.Count - 1);
            while (at > 0 && !menu.Items[at].Hoverable) at--;
            while (at < menu.Items.Count - 1 && !menu.Items[at].Hoverable) at++;
        }
        menu.Selection = at;
        // Build neither focuses the menu nor adds it to the scene, so both are done here.
        menu.Focused = true;
        Scene.Add(menu);
    }

    private void Refresh()
    {
        // Does nothing until Build has assigned the start button.
        if (start == null) return;
        // An empty pool would otherwise be rejected only after the wipe started.
        start.Disabled = Hunt.Pool().Count == 0;
        if (seedButton != null)
        {
            string code = S.HasSeed ? CurrentCode() : Dialog.Clean("THEOGUESSR_SEED_RANDOM");
            seedButton.Label = Dialog.Clean("THEOGUESSR_SEED") + ": " + code;
            // Seed entry is disabled in record mode.
            foreach (var it in seedItems)
                if (it != seedItems[2] && it != seedItems[3]) // Repeat and Copy stay usable
                    it.Disabled = S.Mode == 1;
        }
    }

    private void StartRun()
    {
        TheoGuessrModule.Instance.SaveSettings();
        // Unfocusing stops further menu input while the wipe runs before Hunt.Start.
        menu.Focused = false;
        Audio.Play(SFX.ui_main_button_select);
        new FadeWipe(Scene, false, Hunt.Start);
    }

    public override System.Collections.IEnumerator Enter(Oui? from)
    {
        // A code returned from the text dialog is applied before Build, so the new menu already
        // shows it; a rejected code only plays the invalid sound.
        if (pendingSeed != null)
        {
            string code = pendingSeed;
            pendingSeed = null;
            if (!ApplyCode(code)) Audio.Play(SFX.ui_main_button_invalid);
        }
        menu = Build();
        Scene.Add(menu);
        menu.Visible = Visible = true;
        // The menu stays unfocused during the roughly quarter-second slide, so input waits until
        // it is in place.
        menu.Focused = false;
        for (float p = 0f; p < 1f; p += Engine.DeltaTime * 4f)
        {
            menu.X = OffScreenX - 1920f * Ease.CubeOut(p);
            yield return null;
        }
        menu.X = OnScreenX;
        menu.Focused = true;
    }

    public override System.Collections.IEnumerator Leave(Oui? next)
    {
        // Settings are saved on every exit from this screen.
        TheoGuessrModule.Instance.SaveSettings();
        Audio.Play(SFX.ui_main_whoosh_large_out);
        menu.Focused = false;
        for (float p = 0f; p < 1f; p += Engine.DeltaTime * 4f)
        {
            menu.X = OnScreenX + 1920f * Ease.CubeIn(p);
            yield return null;
        }
        menu.Visible = Visible = false;
        menu.RemoveSelf();
        // Cleared so Update's null check skips cancel handling until the next Enter builds a menu.
        menu = null!;
    }

    public override void Update()
    {
        // Back is honoured only while the menu is focused, so not during slides or after a run has
        // started.
        if (menu != null && menu.Focused && Selected && Input.MenuCancel.Pressed)
        {
            Audio.Play(SFX.ui_main_button_back);
            Overworld!.Goto<OuiMainMenu>();
        }
        base.Update();
    }
}
