using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Celeste.Mod.TheoGuessr;

public static class SeedCode
{
    public static readonly int[] CameraSizes = { 5, 7, 9, 11 };
    public static readonly int[] Minutes     = { 5, 6, 7, 8, 9, 10, 12, 15, 20, 25, 30 };

    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    public const int MinLength = 2, MaxLength = 30;

    public struct Params { public uint Seed; public int VanillaMask, PoolHash; }

    public static Params FromSettings(uint seed, List<Hunt.Target> pool) {
        var c = 0; var ch = ChapterList.Vanilla;
        // Bit i stands for the i-th vanilla chapter, so the list order must stay fixed for codes
        // to match.
        for (var i = 0; i < ch.Count; i++) if (Hunt.LineOn(ch[i].Line)) c |= 1 << i;
        return new Params { Seed = seed, VanillaMask = c, PoolHash = Hash(pool) };
    }

    // 12-bit FNV-1a over the sorted keys, each ending in a newline so key boundaries count
    public static int Hash(List<Hunt.Target> pool) {
        uint h = 2166136261u;
        foreach (var k in pool.Select(t => t.Key).OrderBy(k => k, StringComparer.Ordinal)) {
            var line = k + "\n";
            foreach (var b in line) { h ^= b; h *= 16777619u; }
        }
        return (int)((h ^ (h >> 12) ^ (h >> 24)) & 0xFFF);
    }

    public static void Apply(Params p, TheoGuessrSettings s) {
        s.HasSeed = true; s.Seed = p.Seed;
        s.EnabledMods.Remove("Celeste");
        // An empty mask leaves vanilla out of the enabled mods and leaves its line toggles as they
        // were.
        if (p.VanillaMask == 0) return;
        s.EnabledMods.Insert(0, "Celeste");
        var ch = ChapterList.Vanilla;
        for (var i = 0; i < ch.Count; i++) {
            // Removing first keeps each key at most once in the list when it is added back.
            s.DisabledLines.Remove(ch[i].Line.Key);
            if ((p.VanillaMask & (1 << i)) == 0) s.DisabledLines.Add(ch[i].Line.Key);
        }
    }

    public static string Encode(Params p) {
        // Packs a 60-bit word: seed in bits 0-31, an 8-bit chapter mask at bits 40-47 and a 12-bit
        // pool hash at bits 48-59; twelve 5-bit digits cover exactly 60 bits.
        ulong w = p.Seed | ((ulong)p.VanillaMask << 40) | ((ulong)(p.PoolHash & 0xFFF) << 48);
        var sb = new StringBuilder();
        for (var i = 0; i < 12; i++) { sb.Insert(0, Alphabet[(int)(w & 31)]); w >>= 5; }
        var s = sb.ToString();
        return $"{s.Substring(0, 4)}-{s.Substring(4, 4)}-{s.Substring(8, 4)}";
    }

    public static bool TryDecode(string text, out Params p) {
        p = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        ulong w = 0; int n = 0;
        var t = text.ToUpperInvariant();
        for (var i = 0; i < t.Length; i++) {
            var ch = t[i] == 'O' ? '0' : t[i] == 'I' || t[i] == 'L' ? '1' : t[i];
            if (ch == '-' || char.IsWhiteSpace(ch)) continue;
            var d = Alphabet.IndexOf(ch);
            // More than twelve valid digits fails here rather than silently shifting high bits out
            // of the word.
            if (d < 0 || n >= 12) return false;
            w = (w << 5) | (uint)d; n++;
        }
        if (n != 12) return false;
        // Bits 32-39 are never read; the mask holds one bit for each of the eight vanilla chapters.
        p.Seed = (uint)(w & 0xFFFFFFFF); p.VanillaMask = (int)((w >> 40) & 0xFF); p.PoolHash = (int)((w >> 48) & 0xFFF);
        return true;
    }
}
