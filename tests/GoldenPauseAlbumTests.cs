/*
 * Drives the game through Play's helpers to check golden-berry hunts, the summit's starting
 * checkpoint and dash count, the hunt's pause menu, and practice runs started from the album. Each
 * test begins with Fresh, which resets settings and files and returns to the main menu. It then
 * starts a hunt with StartPractice, given a target list and an index, or from the mod's screen.
 * Until steps frames until the asserted state holds.
 */
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod.TheoGuessr;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Xunit;
using static TheoGuessr.Tests.Play;

namespace TheoGuessr.Tests;

public class GoldenPauseAlbumTests
{
    /// <summary>
    /// Null when no level is loaded or the level has no golden; SingleOrDefault throws if a level
    /// ever holds two.
    /// </summary>
    private static Strawberry Golden => CurrentLevel?.Entities.FindAll<Strawberry>().SingleOrDefault(b => b.Golden);

    [Fact]
    public void AGoldenStartsInTheGoldensRoomIsLostOnDeathAndCollectedWithTheTarget()
    {
        Fresh(s => s.Golden = true);
        var list = Album.Berries();
        // The target is chapter 1's berry in room "3", yet the golden is expected in room "2", so
        // the run starts in the golden's room rather than the target's.
        Hunt.StartPractice(list, list.FindIndex(t => t.Chapter.VanillaId == 1 && t.Room == "3"));
        // Waiting on HasLeader makes sure the golden already follows the player before the player
        // is moved.
        Until(() => Hunt.State == Hunt.Phase.Hunt && Golden?.Follower.HasLeader == true);
        Assert.Equal("2", CurrentLevel.Session.Level);
        Assert.Equal(Hunt.GoldenId, Golden.ID);
        var first = CurrentLevel;
        long ticks = Hunt.Ticks;
        // Dropping the player far below the room bounds kills them; a new Level object afterwards
        // shows the room was reloaded, still in room "2" with the golden following again.
        ThePlayer.Y = CurrentLevel.Bounds.Bottom + 1000;
        Until(() => CurrentLevel != first && Golden?.Follower.HasLeader == true);
        Assert.Equal("2", CurrentLevel.Session.Level);
        // The clock keeps counting across the death instead of restarting.
        Assert.True(Hunt.Ticks > ticks);
        CollectTarget();
        // Collecting the target removes the golden from the level within 60 frames.
        Until(() => Golden == null, 60);
    }

    [Fact]
    public void SummitBerriesStartAtTheirCheckpointAndOneDashIsGivenInVanilla()
    {
        Fresh(s => s.Dashes = 1);
        // Index 1 of the summit targets starts at room "b-00", and the Dashes setting of 1 ends up
        // in the session inventory.
        var list = Hunt.Targets(c => c.VanillaId == ChapterList.Summit);
        Hunt.StartPractice(list, 1);
        Until(() => Hunt.State == Hunt.Phase.Hunt && CurrentLevel != null);
        Assert.Equal("b-00", CurrentLevel.Session.Level);
        Assert.Equal(1, CurrentLevel.Session.Inventory.Dashes);
    }

    [Fact]
    public void ThePauseMenuOfAHuntQuitsOnlyAfterYes()
    {
        Fresh(s => { s.HasSeed = true; s.Seed = 5; s.Length = 2; });
        StartRun();
        Press(Keys.Escape);
        Assert.True(CurrentLevel.Paused);
        var labels = Menu.Items.Select(Label).ToList();
        // The vanilla exit rows are gone, and Quit is the last row.
        Assert.DoesNotContain("Return to map", labels);
        Assert.DoesNotContain("Save & Quit", labels);
        Assert.Equal("Quit", labels.Last());
        Row("Restart"); Press(Keys.Enter);
        // Restart reloads through a wipe, so the wait needs the wipe gone and the level unpaused
        // before Escape is pressed again.
        Until(() => CurrentLevel != null && !CurrentLevel.Paused && CurrentLevel.Wipe == null && Hunt.State == Hunt.Phase.Hunt, 200);
        Assert.True(Hunt.Active);
        Press(Keys.Escape);
        Row("Quit"); Press(Keys.Enter);
        Frames(2);
        // Quit opens a confirmation whose cursor starts on No. Enter there returns to the pause
        // list with Quit current, so the hunt is still active.
        Assert.Equal("No", Label(Menu.Current));
        Press(Keys.Enter);
        Frames(2);
        Assert.Equal("Quit", Label(Menu.Current));
        Press(Keys.Enter);
        Frames(2);
        // Up then Enter confirms, and only then does the game reach the main menu with the hunt
        // stopped.
        Press(Keys.Up); Press(Keys.Enter);
        Until(() => World?.GetUI<OuiMainMenu>().Selected == true);
        Assert.False(Hunt.Active);
    }

    [Fact]
    public void PracticeSavesTheAlbumPhotoAndMovesOnThenReturnsToTheAlbum()
    {
        Fresh();
        var list = Album.Berries();
        Hunt.StartPractice(list, 0);
        CollectTarget();
        Until(() => Hunt.State == Hunt.Phase.Done);
        // The first berry's photo is saved as a PNG at Album.FileOf, 88 pixels wide.
        using (var png = File.OpenRead(Album.FileOf(list[0])))
            Assert.Equal(88, Microsoft.Xna.Framework.Graphics.Texture2D.FromStream(Engine.Instance.GraphicsDevice, png).Width);
        // A collected practice berry also gets a record under its key.
        Assert.True(S.Records.ContainsKey(list[0].Key));
        Press(Keys.Enter);
        // Enter on the results moves practice on to list[1] as a fresh hunt with no splits.
        Until(() => Hunt.State == Hunt.Phase.Hunt && Hunt.Splits.Count == 0);
        Assert.Equal(list[1].Key, Hunt.Current.Key);
        CollectTarget();
        Until(() => Hunt.State == Hunt.Phase.Done);
        // Two Right presses reach the row that returns to the album, which then remembers the last
        // practised berry's key.
        Press(Keys.Right); Press(Keys.Right); Press(Keys.Enter);
        Until(() => World?.Current is OuiAlbum && World.Next == null);
        Assert.Equal(list[1].Key, Hunt.AlbumKey);
    }
}
