/*
 * Checks seed codes and the pools behind them. It covers encoding and decoding, the vanilla mask
 * that records which vanilla lines are on, how lines and labels are read from the installed maps,
 * and how targets are split into zones and filtered by Dashes.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.TheoGuessr;
using Xunit;
using static TheoGuessr.Tests.Play;

namespace TheoGuessr.Tests;

public class SeedAndPoolTests
{
    [Fact]
    public void ACodeWithAllEightVanillaChaptersDecodesToTheSameMaskAndHash()
    {
        // Decoding ignores case and reads 'o' as '0'. A short string, an extra character, or a
        // hyphen replaced by a letter must be refused.
        var code = SeedCode.Encode(new SeedCode.Params { Seed = 123456789, VanillaMask = 0xFF, PoolHash = 0x8A4 });
        Assert.True(SeedCode.TryDecode(code.ToLowerInvariant().Replace('0', 'o'), out var p));
        Assert.Equal((123456789u, 0xFF, 0x8A4), (p.Seed, p.VanillaMask, p.PoolHash));
        Assert.False(SeedCode.TryDecode("ABC", out _));
        Assert.False(SeedCode.TryDecode(code + "0", out _));
        Assert.False(SeedCode.TryDecode(code.Replace('-', 'U'), out _));
    }

    [Fact]
    public void TheMaskHasABitForEachEnabledVanillaLineAndApplyPutsThemBack()
    {
        Fresh();
        var core = ChapterList.Vanilla.Last();
        // All eight vanilla lines give 0xFF. Disabling the last one clears the top bit, giving
        // 0x7F, and Apply disables that line again from the mask.
        Assert.Equal(0xFF, SeedCode.FromSettings(1, Hunt.SeedPool()).VanillaMask);
        S.DisabledLines.Add(core.Line.Key);
        var p = SeedCode.FromSettings(1, Hunt.SeedPool());
        Assert.Equal(0x7F, p.VanillaMask);
        S.DisabledLines.Clear();
        SeedCode.Apply(p, S);
        Assert.Equal(new[] { core.Line.Key }, S.DisabledLines);
        Assert.Equal("Celeste", S.EnabledMods[0]);
        // An empty mask takes vanilla out and leaves its lines alone.
        SeedCode.Apply(new SeedCode.Params { Seed = 2 }, S);
        Assert.DoesNotContain("Celeste", S.EnabledMods);
        Assert.Equal(new[] { core.Line.Key }, S.DisabledLines);
    }

    [Fact]
    public void ChapterLinesAndLabelsComeFromTheInstalledMaps()
    {
        Fresh();
        Assert.Equal(new[] { "1. Forsaken City", "2. Old Site", "3. Celestial Resort", "4. Golden Ridge", "5. Mirror Temple", "6. Reflection", "7. The Summit", "8. Core" },
            ChapterList.Lines.Where(l => l.Mod == ChapterList.Celeste).Select(l => l.Label));
        // The moon berry counts for nothing, and maps without berries have no line.
        Assert.Equal(4, ChapterList.Vanilla[0].Berries);
        // MiniCollab has one line that holds two chapters, while Lantern gives one line per map.
        Assert.Equal(new[] { "Grove Heights" }, ChapterList.Lines.Where(l => l.Mod == "MiniCollab").Select(l => l.Label));
        Assert.Equal(2, ChapterList.Lines.Single(l => l.Mod == "MiniCollab").Chapters.Count);
        Assert.Equal(new[] { "Lighthouse A", "Lighthouse B" }, ChapterList.Lines.Where(l => l.Mod == "Lantern").Select(l => l.Label));
        Assert.Equal(new[] { "Celeste", "MiniCollab", "Lantern" }, ChapterList.Mods);
        Assert.True(ChapterList.Lines.Single(l => l.Label == "7. The Summit").IsSummit);
    }

    [Fact]
    public void TargetsSplitIntoZonesByMapOrderAndOneDashDropsTheSummit()
    {
        Fresh();
        var city = Hunt.Targets(c => c.VanillaId == 1);
        // Chapter 1's four berries fall in zones 0, 0, 1 and 2 by map order.
        Assert.Equal(new[] { 0, 0, 1, 2 }, city.Select(t => t.Zone));
        var summit = Hunt.Targets(c => c.VanillaId == ChapterList.Summit);
        // Each of the summit's three targets has its own checkpoint.
        Assert.Equal(new[] { 0, 1, 2 }, summit.Select(t => t.Cp));
        // With one dash the summit leaves the play pool and the album, but SeedPool keeps it.
        S.Dashes = 1;
        Assert.DoesNotContain(Hunt.Pool(), t => t.Chapter.VanillaId == ChapterList.Summit);
        Assert.Contains(Hunt.SeedPool(), t => t.Chapter.VanillaId == ChapterList.Summit);
        Assert.DoesNotContain(Album.Berries(), t => t.Chapter.VanillaId == ChapterList.Summit);
    }
}
