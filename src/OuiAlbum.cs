/*
 * Shows a scrollable album of hunt-target tiles split into chapter tabs, and lets the player pick
 * a tile to start practice on that target. Enter calls Build, which loads the targets, the owned
 * flags and the chapter slices. Update moves the cursor between the chapter switch and the tiles,
 * and eases scroll toward TargetScroll. Render loads one texture per visible owned target into the
 * textures cache. That cache is emptied on a chapter switch, in Leave, and just before practice
 * starts. Input is ignored until the fade-in sets ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.TheoGuessr;

// 4-wide grid. Rows pan smoothly with the cursor.
public class OuiAlbum : Oui
{
    private static TheoGuessrSettings S => TheoGuessrModule.Settings;
    /// <summary>
    /// Parallel to has: has[i] is Album.Has for berries[i] and gates loading its texture; indices
    /// are global across all chapters.
    /// </summary>
    private List<Hunt.Target> berries = new();
    private bool[] has = null!;
    // Chapter tabs, each with its slice of `berries`.
    private readonly List<(ChapterRef Ref, int Start, int Count)> chapters = new();
    // -1 = the chapter switch itself is selected; otherwise an index into the chapter's slice.
    private int sel = -1, chapter, missing;
    /// <summary>
    /// scroll is the pixel offset subtracted from every tile's Y; alpha multiplies every colour
    /// drawn, so 0 skips Render entirely.
    /// </summary>
    private float scroll, alpha;
    /// <summary>
    /// False during fades and after a confirm, so no input is handled while a transition runs.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Keyed by global index into berries. A null result from Album.Load is stored too, so
    /// ContainsKey stops it being reloaded every frame.
    /// </summary>
    private readonly Dictionary<int, Texture2D?> textures = new();

    private const int Cols = 4, TileScale = 4, Tile = 352;
    /// <summary>
    /// The visible grid spans GridBottom - GridTop = 850 pixels, a little under two rows of 442.
    /// </summary>
    private const float GapX = 48f, RowH = 442f;
    private const float GridLeft = 184f, HeaderY = 66f, SwitchY = 160f, GridTop = 230f, GridBottom = 1080f;
    private const int OnSwitch = -1;

    public OuiAlbum() { Tag = (int)Tags.HUD; }

    private (ChapterRef Ref, int Start, int Count) Ch => chapters[chapter];

    /// <summary>
    /// Chapter slices are runs of consecutive targets sharing a Chapter, so tabs follow the order
    /// Album.Berries returns.
    /// </summary>
    private void Build()
    {
        berries = Album.Berries();
        has = berries.Select(Album.Has).ToArray();
        missing = has.Count(h => !h);
        chapters.Clear();
        for (int i = 0, j; i < berries.Count; i = j)
        {
            // Example: chapters A, A, B give slices (A, 0, 2) and (B, 2, 1).
            j = i; while (j < berries.Count && berries[j].Chapter == berries[i].Chapter) j++;
            chapters.Add((berries[i].Chapter, i, j - i));
        }
        chapter = 0; sel = -1;
        // If Hunt.AlbumKey names a target, the album opens on its chapter with that tile selected;
        // otherwise it opens on the first chapter with the switch selected.
        int at = Hunt.AlbumKey == null ? -1 : berries.FindIndex(b => b.Key == Hunt.AlbumKey);
        if (at >= 0)
        {
            chapter = chapters.FindIndex(c => at >= c.Start && at < c.Start + c.Count);
            sel = at - Ch.Start;
        }
        // Scroll is set directly rather than eased, so the grid opens already at the right
        // position.
        scroll = TargetScroll();
    }

    /// <summary>
    /// Puts the selected row about half a row above the top of the view, clamped to the scrollable
    /// range. Example: 10 tiles give 3 rows = 1326 px against 850, so the range is 0..476; sel 9 is
    /// in row 2, giving 884 - 221 = 663, clamped to 476.
    /// </summary>
    private float TargetScroll()
    {
        if (chapters.Count == 0 || sel < 0) return 0f;
        int rows = (Ch.Count + Cols - 1) / Cols;
        float content = rows * RowH, view = GridBottom - GridTop;
        if (content <= view) return 0f;
        return Calc.Clamp(sel / Cols * RowH - RowH * 0.5f, 0f, content - view);
    }

    /// <summary>
    /// Plays the rollover sound only on a real change.
    /// </summary>
    private void Move(int to)
    {
        if (to == sel) return;
        sel = to;
        Audio.Play(SFX.ui_main_rollover_up);
    }

    /// <summary>
    /// Clamping makes the ends no-ops with no sound. The cached textures belong to the old
    /// chapter's tiles, so they are disposed. This is only called while sel is on the switch, so
    /// sel stays there.
    /// </summary>
    private void SwitchChapter(int dir)
    {
        int next = Calc.Clamp(chapter + dir, 0, chapters.Count - 1);
        if (next == chapter) return;
        chapter = next;
        foreach (Texture2D? t in textures.Values) t?.Dispose();
        textures.Clear();
        scroll = 0f;
        Audio.Play(dir < 0 ? SFX.ui_main_rollover_up : SFX.ui_main_rollover_down);
    }

    public override void Update()
    {
        base.Update();
        // The inner check only passes when the album has no chapters, so an empty album can still
        // be backed out of.
        if (!ready || !Selected || chapters.Count == 0)
        {
            if (ready && Selected && Input.MenuCancel.Pressed) { Audio.Play(SFX.ui_main_button_back); Overworld!.Goto<OuiTheoGuessr>(); }
            return;
        }

        // Left from tile 0 stays put; only Up reaches the switch.
        if (Input.MenuLeft.Pressed) { if (sel == OnSwitch) SwitchChapter(-1); else if (sel > 0) Move(sel - 1); }
        else if (Input.MenuRight.Pressed)
        {
            if (sel == OnSwitch) SwitchChapter(1); else if (sel >= 0 && sel < Ch.Count - 1) Move(sel + 1);
        }
        else if (Input.MenuUp.Pressed)
        {
            // Up walks back out through rows, then onto the switch.
            if (sel >= Cols) Move(sel - Cols); else if (sel >= 0) Move(OnSwitch);
        }
        else if (Input.MenuDown.Pressed)
        {
            // Down moves one row only when not already on the last row, landing on the last tile
            // if the row below is shorter. Example: with 10 tiles, sel 6 goes to min(10, 9) = 9.
            if (sel == OnSwitch) Move(0);
            else if (sel / Cols < (Ch.Count - 1) / Cols) Move(Math.Min(sel + Cols, Ch.Count - 1));
        }
        else if (Input.MenuConfirm.Pressed && sel != OnSwitch)
        {
            Audio.Play(SFX.ui_main_button_select);
            ready = false;
            // The list and the global index are captured for the closure, which runs after the
            // wipe covers the screen.
            var list = berries; int i = Ch.Start + sel;
            // Practice ends this scene without Leave, so the textures are dropped here; hidden under
            // the wipe so no later frame loads them again.
            new FadeWipe(Scene, false, () => { Visible = false; foreach (Texture2D? t in textures.Values) t?.Dispose(); textures.Clear(); Hunt.StartPractice(list, i); });
        }
        else if (Input.MenuCancel.Pressed) { Audio.Play(SFX.ui_main_button_back); Overworld!.Goto<OuiTheoGuessr>(); }

        float target = TargetScroll();
        // Speed is at least 600 px/s, or ten times the remaining gap: a 300 px gap closes at 3000
        // px/s, so long jumps settle quickly.
        scroll = Calc.Approach(scroll, target, Math.Max(600f, Math.Abs(target - scroll) * 10f) * Engine.DeltaTime);
    }

    public override System.Collections.IEnumerator Enter(Oui? from)
    {
        // Rebuilt on every entry, so ownership and the starting tile reflect the current state.
        Build();
        Visible = true;
        // The fade runs for about a quarter second at 4 units per second.
        for (float p = 0f; p < 1f; p += Engine.DeltaTime * 4f) { alpha = Ease.CubeOut(p); yield return null; }
        alpha = 1f;
        ready = true;
    }

    public override System.Collections.IEnumerator Leave(Oui? next)
    {
        ready = false;
        for (float p = 0f; p < 1f; p += Engine.DeltaTime * 4f) { alpha = 1f - Ease.CubeIn(p); yield return null; }
        alpha = 0f;
        Visible = false;
        // Textures are released after the fade, since the tiles are no longer drawn.
        foreach (Texture2D? t in textures.Values) t?.Dispose();
        textures.Clear();
    }

    private static void Text(string s, float x, float y, float justifyX, float scale, Color color, float a)
        => ActiveFont.DrawOutline(s, new Vector2(x, y), new Vector2(justifyX, 0.5f), new Vector2(scale), color * a, 2f, Color.Black * a);

    public override void Render()
    {
        if (alpha <= 0f) return;
        float a = alpha;
        Draw.Rect(-10f, -10f, 1940f, 1100f, Color.Black * 0.85f * a);
        // The grid's right edge: 184 + 3 × 400 + 352 = 1736, used to right-align the tab counter.
        float right = GridLeft + (Cols - 1) * (Tile + GapX) + Tile;

        if (chapters.Count > 0)
        {
            // One texture per target, reused, never one per tile per frame.
            Draw.SpriteBatch.End();
            // Snapshots are drawn in their own batch with point sampling, so scaled pixels stay
            // sharp; the second batch returns to linear for text.
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
            for (int k = 0; k < Ch.Count; k++)
            {
                var (x, y) = TilePos(k);
                // Skips rows wholly outside the grid area; partly visible rows at the top are
                // covered by the header band drawn later.
                if (y + RowH < GridTop || y > GridBottom) continue;
                int i = Ch.Start + k;
                if (k == sel) Draw.Rect(x - 8, y - 8, Tile + 16, Tile + 16, Color.White * a);
                // Loaded lazily, only for owned tiles actually on screen.
                if (has[i] && !textures.ContainsKey(i)) textures[i] = Album.Load(berries[i]);
                if (has[i] && textures.TryGetValue(i, out Texture2D? screen) && screen != null)
                {
                    Draw.Rect(x, y, Tile, Tile, Color.Black * a);
                    Draw.SpriteBatch.Draw(screen, new Rectangle((int)x, (int)y, Tile, Tile), Color.White * a);
                }
                else Draw.Rect(x, y, Tile, Tile, new Color(30, 30, 36) * a); // no snapshot
            }
            Draw.SpriteBatch.End();
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
            for (int k = 0; k < Ch.Count; k++)
            {
                var (x, y) = TilePos(k);
                if (y + RowH < GridTop || y > GridBottom) continue;
                int i = Ch.Start + k;
                if (!has[i]) Text("?", x + Tile / 2f, y + Tile / 2f, 0.5f, 2.5f, Color.Gray, a);
                // The personal best comes from S.Records by the target's Key; it is shown in gold
                // under the tile, or as a dash if there is none.
                bool ours = S.Records.TryGetValue(berries[i].Key, out long pb);
                Text(ours ? Hunt.FormatTime(pb) : "—", x + Tile / 2f, y + Tile + 42f, 0.5f, 0.8f, ours ? Color.Gold : Color.DimGray, a);
            }
        }

        // The opaque header band is drawn after the grid so that tiles scrolled upward slide
        // beneath it.
        Draw.Rect(-10f, -10f, 1940f, 220f, Color.Black * a);
        string title = Dialog.Clean("THEOGUESSR_ALBUM");
        Text(title, GridLeft, HeaderY, 0f, 1.3f, Color.White, a);
        // Overall owned count, placed after the title using its measured width times the title's
        // 1.3 scale.
        Text($"{(berries.Count - missing)}/{berries.Count}", GridLeft + ActiveFont.Measure(title).X * 1.3f + 30f, 72f, 0f, 0.8f, Color.Gray, a);
        if (chapters.Count == 0) return;
        bool oSel = sel == OnSwitch;
        var cr = Ch.Ref;
        // The mod name is prefixed only when the chapters come from more than one mod.
        string name = chapters.Select(c => c.Ref.Mod).Distinct().Count() > 1
            ? ChapterList.ModLabel(cr.Mod) + " / " + cr.Label : cr.Label;
        int owned = Enumerable.Range(Ch.Start, Ch.Count).Count(i => has[i]);
        Text(name, 960f, SwitchY, 0.5f, 1f, oSel ? Color.White : Color.LightGray, a);
        float half = ActiveFont.Measure(name).X / 2f;
        Text($"{owned}/{Ch.Count}", 960f + half + 24f, SwitchY + 4f, 0f, 0.6f, Color.Gray, a);
        // Chevrons dim when there is nowhere to go.
        Text("<", 960f - half - 60f, SwitchY, 0.5f, 1f, chapter > 0 ? (oSel ? Color.White : Color.LightGray) : Color.DimGray * 0.5f, a);
        // Each chevron takes the switch's highlight only when that direction has a chapter to go
        // to.
        Text(">", 960f + half + 140f, SwitchY, 0.5f, 1f, chapter < chapters.Count - 1 ? (oSel ? Color.White : Color.LightGray) : Color.DimGray * 0.5f, a);
        Text($"{chapter + 1} / {chapters.Count}", right, SwitchY, 1f, 0.6f, Color.Gray, a);
    }

    /// <summary>
    /// Example: k = 5 is column 1, row 1, so x = 184 + 400 = 584 and y = 230 + 442 - scroll.
    /// </summary>
    private (float X, float Y) TilePos(int k)
        => (GridLeft + (k % Cols) * (Tile + GapX), GridTop + (k / Cols) * RowH - scroll);
}
