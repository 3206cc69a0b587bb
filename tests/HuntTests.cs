/*
 * Plays whole hunt series from the mod's screen to check several rules: seeded replays, the
 * countdown between berries, the series clock with its time-up and overtime, record and overload
 * modes, and heart doors. Instead of waiting out real minutes, tests set Hunt.Ticks close to
 * Hunt.Limit and step frames until the phase changes.
 */
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod.TheoGuessr;
using Microsoft.Xna.Framework.Input;
using Xunit;
using static TheoGuessr.Tests.Play;

namespace TheoGuessr.Tests;

public class HuntTests
{
    [Fact]
    public void ASeededSeriesPlaysToItsResultsAndRetryReplaysTheSameBerries()
    {
        // Debug is on, so each photo is also written to the theoguessr-debug folder, two files for
        // two berries.
        Fresh(s => { s.Length = 2; s.HasSeed = true; s.Seed = 99; s.Camera = 11; s.Debug = true; });
        StartRun();
        Assert.Equal(88, Hunt.Pov.Width);
        var keys = Hunt.Queue.Select(t => t.Key).ToList();
        Assert.Equal(2, keys.Count);
        CollectTarget();
        Until(() => Hunt.State == Hunt.Phase.Intermission);
        NextBerry();
        CollectTarget();
        Until(() => Hunt.State == Hunt.Phase.Done);
        Assert.False(Hunt.TimedOut);
        // The finished run's time and code are kept in settings as LastRun and LastCode.
        Assert.Equal(Hunt.Ticks, S.LastRun);
        Assert.Equal(Hunt.Code, S.LastCode);
        Assert.Equal(2, Hunt.Shots.Count);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(Dir, "theoguessr-debug")).Length);
        // The hunt's own save is neither filled nor written, and the album keeps both photos.
        Assert.Empty(SaveData.Instance.Strawberries);
        // No debug save file may appear under Saves either.
        Assert.False(Directory.Exists(Path.Combine(Dir, "Saves")) && Directory.GetFiles(Path.Combine(Dir, "Saves"), "debug*").Any());
        Assert.All(Hunt.Queue, t => Assert.True(Album.Has(t)));
        // Left then Enter on the results retries. The same seed must then give the same berry keys
        // in the same order.
        Press(Keys.Left); Press(Keys.Enter);
        Until(() => Hunt.State == Hunt.Phase.Hunt && Hunt.Splits.Count == 0);
        Assert.Equal(keys, Hunt.Queue.Select(t => t.Key));
    }

    [Fact]
    public void FallingOutDuringTheCountdownDoesNotKillAndTheClockEndsInTimeUp()
    {
        Fresh(s => { s.Length = 3; s.SeriesMinutes = 5; });
        StartRun();
        CollectTarget();
        Until(() => Hunt.State == Hunt.Phase.Intermission);
        // During the intermission, a fall below the room must not kill the player. After 60 frames
        // a player still exists and there is no dead body.
        ThePlayer.Y = CurrentLevel.Bounds.Bottom + 1000;
        Frames(60);
        Assert.NotNull(ThePlayer);
        Assert.Empty(CurrentLevel.Entities.FindAll<PlayerDeadBody>());
        NextBerry();
        // The clock is one tick from its limit and runs out in the second hunt. Only the first
        // berry was collected, so Splits holds one entry.
        Hunt.Ticks = Hunt.Limit - 1;
        Until(() => Hunt.State == Hunt.Phase.Done);
        Assert.True(Hunt.TimedOut);
        Assert.Single(Hunt.Splits);
    }

    [Fact]
    public void NearTheTargetTheLastTenSecondsGrantOvertime()
    {
        Fresh(s => { s.Length = 2; s.SeriesMinutes = 5; });
        StartRun();
        // Thirty pixels above the target counts as near it.
        ThePlayer.Position = Hunt.Current.Pos - new Microsoft.Xna.Framework.Vector2(0, 30);
        // Starting ten seconds before the limit, the clock passes the limit by a full second while
        // the phase stays Hunt. The run times out only after that.
        Hunt.Ticks = Hunt.Limit - 10 * System.TimeSpan.TicksPerSecond;
        Until(() => Hunt.Ticks >= Hunt.Limit + System.TimeSpan.TicksPerSecond, 800);
        Assert.Equal(Hunt.Phase.Hunt, Hunt.State);
        Until(() => Hunt.TimedOut, 300);
    }

    [Fact]
    public void RecordModeKeepsTheFasterTime()
    {
        Fresh(s => s.Mode = 1);
        StartRun();
        CollectTarget();
        Until(() => Hunt.State == Hunt.Phase.Done);
        // The first run sets the record. The retry waits 30 more frames, so it is slower: NewBest
        // stays false and the stored time is unchanged.
        long first = Hunt.LastSplit;
        Assert.True(Hunt.NewBest);
        Assert.Equal(first, S.Records[Hunt.Current.Key]);
        Press(Keys.Left); Press(Keys.Enter);
        Until(() => Hunt.State == Hunt.Phase.Hunt && Hunt.Splits.Count == 0);
        Frames(30);
        CollectTarget();
        Until(() => Hunt.State == Hunt.Phase.Done);
        Assert.False(Hunt.NewBest);
        Assert.Equal(first, S.Records[Hunt.Current.Key]);
    }

    [Fact]
    public void OverloadCountsBerriesUntilTheClockEndsAndKeepsTheBestScore()
    {
        // In mode 2 the record under OverloadKey is a score. ScoreBerries turns it back into a
        // count, here 1 for the single berry collected before the clock reached the limit.
        Fresh(s => { s.Mode = 2; s.Minutes = 5; });
        StartRun();
        CollectTarget();
        NextBerry();
        Hunt.Ticks = Hunt.Limit;
        Until(() => Hunt.State == Hunt.Phase.Done);
        Assert.True(Hunt.NewBest);
        Assert.Equal(1, Hunt.ScoreBerries(S.Records[Hunt.OverloadKey]));
    }

    [Fact]
    public void HeartDoorsStandOpenInAHunt()
    {
        Fresh();
        var list = Album.Berries();
        // On the first Old Site berry in the album list, every heart gem door in the loaded level
        // is already open.
        Hunt.StartPractice(list, list.FindIndex(t => t.Chapter.VanillaId == 2));
        Until(() => CurrentLevel?.Entities.FindAll<HeartGemDoor>().Count > 0);
        Assert.All(CurrentLevel.Entities.FindAll<HeartGemDoor>(), d => Assert.True(d.Opened));
    }
}
