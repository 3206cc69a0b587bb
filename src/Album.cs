/*
 * Keeps one PNG snapshot per hunt target in a folder under the game directory, with each file name
 * derived from the target's key. Save and Load catch and log any IO or decode error, and Load
 * returns null when the image is missing or unreadable. Berries builds the ordered target list
 * from the chapters of enabled mods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.TheoGuessr;

public static class Album {
    public const int Size = 88;

    public static string Dir => Path.Combine(Everest.PathGame, "theoguessr-album");

    public static string FileOf(Hunt.Target t) {
        var safe = new System.Text.StringBuilder();
        // Characters other than letters, digits and hyphens become underscores, so different keys
        // can clean to the same text.
        foreach (char c in t.Key) safe.Append(char.IsLetterOrDigit(c) || c == '-' ? c : '_');
        uint hash = 2166136261;
        // The 32-bit FNV-1a hash, written as eight hex digits, tells apart keys that clean to the
        // same name.
        foreach (char c in t.Key) hash = (hash ^ c) * 16777619;
        return Path.Combine(Dir, $"{safe}_{hash:x8}.png");
    }

    public static bool Has(Hunt.Target t) => File.Exists(FileOf(t));

    public static void Save(Hunt.Target t, Texture2D tex) {
        try {
            Directory.CreateDirectory(Dir);
            // File.Create overwrites any earlier snapshot of the same target.
            using var fs = File.Create(FileOf(t));
            tex.SaveAsPng(fs, tex.Width, tex.Height);
        } catch (Exception ex) {
            Logger.Log(LogLevel.Warn, "TheoGuessr", $"Album save failed: {ex.Message}");
        }
    }

    public static Texture2D Load(Hunt.Target t) {
        string file = FileOf(t);
        if (!File.Exists(file)) return null;
        try {
            using var fs = File.OpenRead(file);
            return Texture2D.FromStream(Engine.Graphics.GraphicsDevice, fs);
        } catch (Exception ex) {
            Logger.Log(LogLevel.Warn, "TheoGuessr", $"Album load failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Every berry in the enabled chapters, grouped by chapter and ordered by checkpoint, order and position.
    /// </summary>
    public static List<Hunt.Target> Berries() {
        var s = TheoGuessrModule.Settings;
        // Summit chapters are left out while the Dashes setting is 1.
        return Hunt.Targets(c => s.EnabledMods.Contains(c.Mod)
                                 && (c.VanillaId != ChapterList.Summit || s.Dashes != 1))
            .GroupBy(t => t.Chapter)
            .SelectMany(g => g.OrderBy(t => t.Cp).ThenBy(t => t.Order).ThenBy(t => t.At))
            .ToList();
    }
}
