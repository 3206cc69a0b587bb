/*
 * Checks the mod's screen as reached from the main menu. It covers the row order, that changed
 * settings reach disk, how Mode and Dashes disable or hide rows, seed codes typed into the
 * text-entry screen, older settings moved into lines and mods, and the album grid that starts
 * practice. Row reaches a row by repeated key presses, so every step goes through real input, as a
 * player's would.
 */
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod.TheoGuessr;
using Microsoft.Xna.Framework.Input;
using Xunit;
using static TheoGuessr.Tests.Play;

namespace TheoGuessr.Tests;

public class ScreenTests
{
    [Fact]
    public void TheMainMenuButtonOpensTheScreenWhoseSettingsAreSavedAndEscapeGoesBack()
    {
        Fresh();
        OpenScreen();
        // Items whose Label is empty are dropped before the first 13 labels are compared. Minutes
        // appears twice, and Mode decides which of the two is visible.
        Assert.Equal(new[] { "Start", "Album", "Mode", "Length", "Minutes", "Minutes", "Seed: Random", "Paste seed", "Repeat: ", "Copy last seed", "Golden", "Dashes", "Camera" },
            Menu.Items.Select(Label).Where(l => l != "").Take(13));
        // Right raises Length to 6 at once. After Escape, reloading settings from disk still reads
        // 6, so leaving the screen saved them.
        Row("Length"); Press(Keys.Right);
        Assert.Equal(6, S.Length);
        Press(Keys.Escape);
        Until(() => World.GetUI<OuiMainMenu>().Selected);
        TheoGuessrModule.Instance.LoadSettings();
        Assert.Equal(6, S.Length);
    }

    [Fact]
    public void ModeHidesRowsDashesLockTheSummitAndAModToggleRebuildsOnItself()
    {
        Fresh();
        OpenScreen();
        // One Right on Mode disables the first slider and the seed rows. A second Right swaps
        // which Minutes row is visible.
        Row("Mode"); Press(Keys.Right);
        Assert.True(Menu.Items.OfType<TextMenu.Slider>().First().Disabled);
        Assert.All(Menu.Items.Where(i => Label(i).StartsWith("Seed") || Label(i).StartsWith("Paste")), i => Assert.True(i.Disabled));
        Press(Keys.Right);
        Assert.Equal(new[] { false, true }, Menu.Items.OfType<TextMenu.Option<int>>().Where(o => o.Label == "Minutes").Select(o => o.Visible));
        // Left on Dashes lowers it, and The Summit's row becomes disabled.
        Row("Dashes"); Press(Keys.Left);
        Assert.True(Menu.Items.Single(i => Label(i) == "7. The Summit").Disabled);
        // Toggling a mod rebuilds the menu. The cursor must stay on that mod's row, and its lines,
        // such as Lighthouse B, must appear.
        Row("Lantern Isle"); Press(Keys.Right);
        Assert.Equal("Lantern Isle", Label(Menu.Current));
        Assert.Contains(Menu.Items, i => Label(i) == "Lighthouse B");
        // Turning off every non-summit line outside MiniCollab leaves Menu.Items[1] disabled.
        foreach (var line in ChapterList.Lines.Where(l => l.Mod != "MiniCollab" && !l.IsSummit)) { Row(line.Label); Press(Keys.Left); }
        Assert.True(Menu.Items[1].Disabled);
    }

    [Fact]
    public void ATypedCodeIsAppliedABrokenOneRefusedAndAnEmptyOneClearsTheSeed()
    {
        Fresh();
        // The code comes from seed 4242 and the default pool, so applying it sets HasSeed with
        // Seed 4242.
        var code = SeedCode.Encode(SeedCode.FromSettings(4242, Hunt.SeedPool()));
        OpenScreen();
        Row("Seed"); Press(Keys.Enter);
        Until(() => World.GetUI<Celeste.Mod.UI.OuiModOptionString>().Selected);
        Type(code); Press(Keys.Enter);
        Until(() => World.GetUI<OuiTheoGuessr>().Selected && Menu.Focused);
        Assert.Equal((true, 4242u), (S.HasSeed, S.Seed));
        Assert.Equal("Seed: " + code, Label(Row("Seed")));
        // Three bad entries, each typed after fourteen backspaces clear the field: the code with
        // its first letter changed, a too-short string, and an empty one. Afterwards the seed is
        // cleared to Random, and EnabledMods holds only Celeste.
        foreach (var bad in new[] { (code[0] == 'Z' ? 'Y' : 'Z') + code[1..], "ABC", "" })
        {
            Press(Keys.Enter);
            Until(() => World.GetUI<Celeste.Mod.UI.OuiModOptionString>().Selected);
            for (int i = 0; i < 14; i++) Press(Keys.Back);
            Type(bad); Press(Keys.Enter);
            Until(() => World.GetUI<OuiTheoGuessr>().Selected && Menu.Focused);
            Row("Seed");
        }
        Assert.False(S.HasSeed);
        Assert.Equal("Seed: Random", Label(Menu.Current));
        Assert.Equal(new[] { "Celeste" }, S.EnabledMods);
    }

    [Fact]
    public void RepeatOfADefaultRunsCodeIsAccepted()
    {
        // LastCode holds a code for the default pool, so Repeat applies seed 777 and disables no
        // lines.
        Fresh(s => s.LastCode = SeedCode.Encode(SeedCode.FromSettings(777, Hunt.SeedPool())));
        OpenScreen();
        Row("Repeat"); Press(Keys.Enter);
        Assert.Equal((true, 777u), (S.HasSeed, S.Seed));
        Assert.Empty(S.DisabledLines);
    }

    [Fact]
    public void SettingsOfAnOlderVersionMoveIntoLinesAndModsWhenTheScreenOpens()
    {
        // DisabledChapters, EnabledLevelSets and DisabledModChapters are the older fields. Opening
        // the screen moves chapter 9 to the last vanilla line's key, keeps the mod entry, adds
        // Lantern to EnabledMods, empties DisabledChapters and writes DisabledLines to the
        // settings file.
        Fresh(s => { s.DisabledChapters.Add(9); s.EnabledLevelSets.Add("Lantern"); s.DisabledModChapters.Add("Lantern/Lighthouse|1"); });
        OpenScreen();
        Assert.Equal(new[] { ChapterList.Vanilla.Last().Line.Key, "Lantern/Lighthouse|1" }, S.DisabledLines);
        Assert.Contains("Lantern", S.EnabledMods);
        Assert.Empty(S.DisabledChapters);
        Assert.Contains("\"DisabledLines\"", File.ReadAllText(Path.Combine(Dir, "Saves", "modsettings-TheoGuessr.celeste")));
    }

    [Fact]
    public void TheAlbumSwitchesChapterMovesOnTheGridAndPracticesTheChosenBerry()
    {
        Fresh();
        OpenScreen();
        Row("Album"); Press(Keys.Enter);
        var album = World.GetUI<OuiAlbum>();
        Until(() => album.Selected);
        // Escape from the album returns to the screen with its menu focused, and the album can be
        // opened again.
        Press(Keys.Escape);
        Until(() => World.GetUI<OuiTheoGuessr>().Selected && Menu.Focused);
        Row("Album"); Press(Keys.Enter);
        Until(() => album.Selected);
        // After 20 frames the grid takes input. Right, Down, Right, Enter starts practice on Old
        // Site's second album berry.
        Frames(20);
        Press(Keys.Right); Press(Keys.Down); Press(Keys.Right); Press(Keys.Enter);
        Until(() => Hunt.Active);
        var oldSite = Album.Berries().Where(t => t.Chapter.VanillaId == 2).ToList();
        Assert.True(Hunt.Practice);
        Assert.Equal(oldSite[1].Key, Hunt.Current.Key);
    }
}
