using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.TheoGuessr;

// The hunt's HUD, shown while hunting, during intermissions and on the results screen:
// - the photo of the berry to find, with its intro animation,
// - the clock, and which berry of how many,
// - the splits so far.
// The vanilla speedrun timer and berry counter are hidden while it is up.
public class HuntHud : Entity
{
    private const int Scale = 6;
    private const float Margin = 48f;
    private const float MovingAlpha = 0.35f;
    private const float FlashTime = 0.4f;
    // Appearance animation (Update drives its timing, Render its look): the photo
    // rises from the bottom of the screen at a large size, flies into its usual spot
    // while shrinking, and only then the hunt begins.
    private const float RiseTime = 0.7f;
    private const float HoldTime = 0.4f;
    private const float FlyTime = 0.6f;
    private const float IntroTotal = 1.7f;
    private const float BigSize = 640f;

    private Strawberry golden;
    private bool goldenGiven;
    private float alpha = 1f;

    // Pause-screen info, cached as the final pieces of text keyed by the seed code.
    private static string pauseCode, pauseParams;

    public HuntHud()
    {
        // Global keeps the HUD alive across level loads, and the Frozen, Pause and Transition tags
        // keep Update running while the game is frozen, paused or moving between rooms, so the
        // intro clock, the golden hand-off and the results menu still advance then.
        Tag = Tags.HUD | Tags.Global | Tags.FrozenUpdate | Tags.PauseUpdate | Tags.TransitionUpdate;
    }

    public override void Update()
    {
        base.Update();

        Player player = Scene.Tracker.GetEntity<Player>();
        // The golden is spawned first, then handed to the player once it is in the scene.
        if (Hunt.Active && TheoGuessrModule.Settings.Golden && !goldenGiven && player != null
            && (Hunt.State == Hunt.Phase.Intro || Hunt.State == Hunt.Phase.Hunt))
        {
            // Spawning and handing over happen on separate frames: OnPlayer is only called once
            // the spawned berry reports a Scene, so it is in the scene before the player is given
            // it.
            if (golden == null)
                golden = Hunt.SpawnGolden(SceneAs<Level>(), player);
            else if (golden.Scene != null)
            {
                golden.OnPlayer(player);
                // Set only after the hand-off, so a run gets at most one golden from this HUD;
                // goldenGiven is never cleared here.
                goldenGiven = true;
            }
        }

        if (Hunt.Active && Hunt.State == Hunt.Phase.Intro)
        {
            Level level = SceneAs<Level>();
            // Nothing covers the screen while it plays.
            Hunt.HideCover();
            // The reveal's sounds on the first frame, and any wipe in progress is cut short.
            if (Hunt.IntroTime == 0f)
            {
                // IntroTime is still exactly zero only on the first intro frame, because it grows
                // by RawDeltaTime just below; both sounds therefore play once per intro.
                Audio.Play("event:/game/02_old_site/theoselfie_foley");
                Audio.Play("event:/game/02_old_site/theoselfie_photo_in");
            }
            ScreenWipe wipe = level.Wipe;
            // A wipe still opening would cover the reveal, so it is cancelled on every intro
            // frame, not just the first.
            if (wipe != null && wipe.WipeIn)
                wipe.Cancel();
            // RawDeltaTime keeps the intro moving while the game is frozen or slowed. The 1.7 s
            // total is RiseTime + HoldTime + FlyTime (0.7 + 0.4 + 0.6).
            Hunt.IntroTime += Engine.RawDeltaTime;
            // The player stays frozen and pausing is locked until the intro is over.
            bool over = Hunt.IntroTime >= IntroTotal;
            // Pausing stays locked until the intro ends and is released on the frame it does.
            level.PauseLock = !over;
            if (player != null)
            {
                // Only a player in the normal state is frozen, and only a frozen one is released,
                // so other states such as a dash are left alone. Release happens on the same frame
                // EndIntro is called.
                if (!over && player.StateMachine.State == Player.StNormal)
                    player.StateMachine.State = Player.StFrozen;
                else if (over && player.StateMachine.State == Player.StFrozen)
                    player.StateMachine.State = Player.StNormal;
            }
            if (over)
                Hunt.EndIntro();
        }

        // The photo fades while the player moves or stands behind it.
        bool moving = player != null && player.Speed.LengthSquared() > 1f;
        // Full opacity while paused so the photo reads clearly. Otherwise alpha eases toward 0.35
        // or 1 at 4 per second, so a full swing from 1 to 0.35 takes about 0.16 s.
        if (Scene is Level { Paused: true })
            alpha = 1f;
        else
            alpha = Calc.Approach(alpha, moving || UnderPov(player) ? MovingAlpha : 1f, Engine.RawDeltaTime * 4f);

        // Done every frame rather than once, so vanilla displays added after this HUD are hidden
        // too.
        foreach (SpeedrunTimerDisplay speedrunTimerDisplay in Scene.Entities.FindAll<SpeedrunTimerDisplay>())
            speedrunTimerDisplay.Visible = false;
        foreach (TotalStrawberriesDisplay totalStrawberriesDisplay in Scene.Entities.FindAll<TotalStrawberriesDisplay>())
            totalStrawberriesDisplay.Visible = false;

        // The results screen's own menu.
        if (Hunt.Active && Hunt.State == Hunt.Phase.Done)
        {
            // Each press is consumed so nothing else acting on menu input sees it too. DoneChoice
            // stays in 0 to 2, matching the three options drawn in RenderResults; the rollover
            // sound plays only when the choice actually moves.
            if (Input.MenuLeft.Pressed)
            {
                Input.MenuLeft.ConsumePress();
                if (Hunt.DoneChoice > 0) { Hunt.DoneChoice--; Audio.Play("event:/ui/main/rollover_up"); }
            }
            else if (Input.MenuRight.Pressed)
            {
                Input.MenuRight.ConsumePress();
                if (Hunt.DoneChoice < 2) { Hunt.DoneChoice++; Audio.Play("event:/ui/main/rollover_down"); }
            }
            else if (Input.MenuConfirm.Pressed)
            {
                Input.MenuConfirm.ConsumePress();
                Audio.Play("event:/ui/main/button_select");
                // Choice 2 leaves; 0 retries and 1 goes to the next hunt, and Again is told which
                // by whether the choice is 0.
                if (Hunt.DoneChoice == 2)
                    Hunt.SmoothExit(SceneAs<Level>());
                else
                    Hunt.Again(SceneAs<Level>(), Hunt.DoneChoice == 0);
            }
        }
    }

    public override void Render()
    {
        if (!Hunt.Active)
            return;
        // Pause info is drawn on top of whichever phase is showing and does not end the render.
        if (Scene is Level { Paused: true })
            RenderPauseInfo();
        if (Hunt.State == Hunt.Phase.Done)
        {
            RenderResults();
            return;
        }
        if (Hunt.State == Hunt.Phase.Intermission)
        {
            RenderIntermission();
            return;
        }
        // Not while the intro still plays.
        if (Hunt.State != Hunt.Phase.Intro)
            RenderSplits(live: true);

        Texture2D pov = Hunt.Pov;
        float x = Margin;
        int size = 0;
        if (pov != null)
        {
            size = pov.Width * Scale;
            if (Hunt.State == Hunt.Phase.Intro)
                RenderIntro(pov, size);
            else
                DrawPov(pov, Margin, Margin, size, alpha);
            // x ends up just past the photo's right edge, 16 px beyond it, and is then used below
            // as the text's y, so the clock sits under the photo; with no photo it stays at the 48
            // px margin.
            x += size + 16f;
        }

        if (Hunt.State == Hunt.Phase.Intro)
            return;

        float tx = Margin, ty = x;
        // The clock counts down under a time limit, clamped at zero, and up otherwise. It turns
        // red in the last ten seconds, measured in TimeSpan ticks.
        long left = Hunt.TimeLimited ? Math.Max(0, Hunt.Limit - Hunt.Ticks) : Hunt.Ticks;
        ActiveFont.DrawOutline(Hunt.FormatTime(left), new Vector2(tx, ty),
                               Vector2.Zero, Vector2.One,
                               Hunt.TimeLimited && left < 10 * TimeSpan.TicksPerSecond
                                   ? new Color(255, 120, 120) : Color.White, 2f, Color.Black);
        ty += 64f;
        // The 0.7 here is reused from RiseTime purely as a text scale.
        Vector2 handleScale = new(RiseTime);
        // Berries found under overload, the position in a series, or the best time
        // for a single berry.
        if (Hunt.Overload)
        {
            ActiveFont.DrawOutline($"{Dialog.Clean("THEOGUESSR_BERRIES")}: {Hunt.Splits.Count}", new Vector2(tx, ty),
                                   Vector2.Zero, handleScale, Color.LightGray, 2f, Color.Black);
        }
        else if (Hunt.Queue.Count > 1)
        {
            ActiveFont.DrawOutline($"{Dialog.Clean("THEOGUESSR_BERRY")} {Hunt.Index + 1}/{Hunt.Queue.Count}", new Vector2(tx, ty),
                                   Vector2.Zero, handleScale, Color.LightGray, 2f, Color.Black);
        }
        else if (TheoGuessrModule.Settings.Records.TryGetValue(Hunt.Current.Key, out long left2))
        {
            ActiveFont.DrawOutline(
                Dialog.Clean("THEOGUESSR_BEST") + " " +
                    Hunt.FormatTime(left2),
                new Vector2(tx, ty), Vector2.Zero, handleScale, Color.Gold, 2f, Color.Black);
        }
    }

    // The seed code, out loud on the pause screen — to write down or share.
    // The settings it came from ride along under it: mode and length, dashes,
    // golden, camera size, and the chapter count it yields.
    private static void RenderPauseInfo()
    {
        // Only shown for a series with a seed code.
        if (Hunt.Queue.Count <= 1 || Hunt.Code == "")
            return;
        // The text is rebuilt only when the seed code changes, so settings changed mid-run for the
        // same code keep the old text.
        if (pauseCode != Hunt.Code)
        {
            var settings = TheoGuessrModule.Settings;
            pauseCode = Hunt.Code;
            string sep = "   ·   ";
            string[] parts = new string[5];
            parts[0] = !Hunt.Overload
                ? $"{Dialog.Clean("THEOGUESSR_LENGTH")}: {Hunt.Queue.Count}" + (settings.SeriesMinutes > 0
                    ? $"{sep}{Dialog.Clean("THEOGUESSR_MINUTES")}: {settings.SeriesMinutes} {Dialog.Clean("THEOGUESSR_MIN")}" : "")
                : $"{Dialog.Clean("THEOGUESSR_MINUTES")}: {settings.Minutes} {Dialog.Clean("THEOGUESSR_MIN")}";
            parts[1] = $"{Dialog.Clean("THEOGUESSR_DASHES")}: {settings.Dashes}";
            parts[2] = Dialog.Clean("THEOGUESSR_GOLDEN") + ": " + On(settings.Golden);
            parts[3] = $"{Dialog.Clean("THEOGUESSR_CAMERA")}: {settings.Camera}x{settings.Camera}";
            // The chapter count is the number of distinct chapters in Hunt.Pool(), computed once
            // per code thanks to the cache.
            parts[4] = $"{Dialog.Clean("THEOGUESSR_CHAPTERS")}: {Hunt.Pool().Select(t => t.Chapter).Distinct().Count()}";
            pauseParams = string.Join(sep, parts);
        }
        ActiveFont.DrawOutline(Dialog.Clean("THEOGUESSR_SEED") + ": " + Hunt.Code, new(960f, 960f),
                               new(0.5f), Vector2.One, Color.White, 2f, Color.Black);
        ActiveFont.DrawOutline(pauseParams, new(960f, 1025f), new(0.5f), new(0.6f),
                               Color.LightGray, 2f, Color.Black);

        static string On(bool b) => Dialog.Clean(b ? "options_on" : "options_off");
    }

    // Whether the player is standing behind the picture (padded a little, so it lets
    // go when the player has cleared it). In screen pixels; mirrored in mirror mode.
    private bool UnderPov(Player player)
    {
        if (player == null || Hunt.Pov == null || Scene is not Level level)
            return false;
        // The photo's on-screen size plus 12 px of padding, matching M (Margin - 6) below so the
        // box runs 6 px past each side of the frame. Level pixels become screen pixels ×6 (320×180
        // to 1920×1080).
        float size = Hunt.Pov.Width * Scale + 12f;
        Rectangle body = player.Collider.Bounds;
        float left = (body.Left - level.Camera.X) * Scale;
        float right = (body.Right - level.Camera.X) * Scale;
        if (SaveData.Instance != null && SaveData.Instance.Assists.MirrorMode)
            (left, right) = (1920f - right, 1920f - left);
        float top = (body.Top - level.Camera.Y) * Scale;
        float bottom = (body.Bottom - level.Camera.Y) * Scale;
        const float M = Margin - 6f;
        return right > M && left < M + size && bottom > M && top < M + size;
    }

    private static void DrawPov(Texture2D pov, float x, float y, float size, float a)
    {
        // A black frame, then the picture drawn without filtering.
        float pad = Scale * size / (pov.Width * Scale);
        Draw.Rect(x - pad, y - pad, size + pad * 2f, size + pad * 2f, Color.Black * a);
        // The batch is restarted with PointClamp so the scaled photo stays crisp, then returned to
        // LinearClamp, which the rest of the HUD draws with. Any change to the batch's other
        // settings must be made in both Begin calls.
        Draw.SpriteBatch.End();
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
        Draw.SpriteBatch.Draw(pov, new Rectangle((int) x, (int) y, (int) size, (int) size), Color.White * a);
        Draw.SpriteBatch.End();
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
    }

    // The reveal: the photo rises to the middle of the screen (black backdrop
    // fading out meanwhile), then flies to its usual spot while shrinking.
    private static void RenderIntro(Texture2D pov, int finalSize)
    {
        float t = Hunt.IntroTime;
        float rise = Calc.Clamp(t / RiseTime, 0f, 1f);
        // fly stays at 0 until rise and hold are over (1.1 s), then runs to 1 over 0.6 s.
        float fly = Calc.Clamp((t - RiseTime - HoldTime) / FlyTime, 0f, 1f);
        Draw.Rect(-10f, -10f, 1940f, 1100f, Color.Black * (1f - Ease.SineInOut(fly)));
        // Averaging SineOut with BackOut gives a small overshoot past the centre before it
        // settles.
        float riseE = (Ease.SineOut(rise) + Ease.BackOut(rise)) / 2f;
        // Start centre 1420 is below the 1080 screen, so the 640 px photo begins off-screen except
        // for its top edge.
        Vector2 centerA = new(960f, 540f), centerB = new(960f, 1420f);
        Vector2 center = Vector2.Lerp(centerB, centerA, riseE);
        float flyE = Ease.CubeInOut(fly);
        Vector2 centerC = new(Margin + finalSize / 2f, Margin + finalSize / 2f);
        Vector2 at = Vector2.Lerp(center, centerC, flyE);
        float size = MathHelper.Lerp(BigSize, finalSize, flyE);
        DrawPov(pov, at.X - size / 2f, at.Y - size / 2f, size, 1f);
        // A shutter flash at the start.
        float flash = 1f - Ease.SineOut(Calc.Clamp(t / HoldTime, 0f, 1f));
        if (flash > 0f)
            Draw.Rect(-10f, -10f, 1940f, 1100f, Color.White * flash);
    }

    // The splits, seven per column right of the photo; under overload only the
    // latest two columns are kept. The live list counts the running clock as an
    // extra row, dimmed.
    private const int SplitsPerColumn = 7;
    private const float SplitLine = 46f;
    private const float SplitColumn = 250f;

    private static void RenderSplits(bool live)
    {
        if (Hunt.Queue.Count <= 1)
            return;
        // The column starts right of the photo using Camera×8 texels, presumably the photo's
        // width, plus a 28 px gap.
        float sx = Margin + TheoGuessrModule.Settings.Camera * Scale * 8 + 28f, sy = Margin;
        // The 0.6 here is reused from FlyTime purely as a text scale.
        Vector2 splitScale = new(FlyTime);
        int lines = Hunt.Splits.Count + (live ? 1 : 0);
        // Under overload only the last 14 rows are drawn. For example, 20 lines skip 6, and row
        // numbering still shows the real indices.
        int skip = Hunt.Overload ? Math.Max(0, lines - 2 * SplitsPerColumn) : 0;
        for (int i = skip; i < lines; i++)
        {
            bool running = i >= Hunt.Splits.Count;
            // The running row shows time since the current berry started, not a stored split.
            long t = running ? Hunt.Ticks - Hunt.BerryStartTicks : Hunt.Splits[i];
            int v = i - skip;
            ActiveFont.DrawOutline($"{i + 1}  {Hunt.FormatTime(t)}", new Vector2(sx + v / SplitsPerColumn * SplitColumn, sy + v % SplitsPerColumn * SplitLine),
                                   Vector2.Zero, splitScale, running ? Color.LightGray : Color.White, 2f, Color.Black);
        }
    }

    // The intermission: the countdown, what just came in, and the progress so far.
    private static void RenderIntermission()
    {
        RenderSplits(false);
        // Rounded up, so the countdown shows 1 until it reaches zero.
        int seconds = (int) Math.Ceiling(Hunt.IntermissionLeft);
        ActiveFont.DrawOutline(seconds.ToString(), new Vector2(960f, 140f), new Vector2(0.5f),
                               new Vector2(2f), Color.White, 2f, Color.Black);
        ActiveFont.DrawOutline("+" + Hunt.FormatTime(Hunt.LastSplit), new Vector2(960f, 240f), new Vector2(0.5f),
                               Vector2.One, Color.Gold, 2f, Color.Black);
        string progress = Hunt.Overload
            ? $"{Dialog.Clean("THEOGUESSR_BERRIES")}: {Hunt.Splits.Count}"
            : $"{Dialog.Clean("THEOGUESSR_BERRY")} {Hunt.Index + 1}/{Hunt.Queue.Count}";
        if (Hunt.TimeLimited)
            progress += "   ·   " + Hunt.FormatTime(Math.Max(0, Hunt.Limit - Hunt.Ticks));
        ActiveFont.DrawOutline(progress, new Vector2(Margin, Margin), Vector2.Zero, new Vector2(RiseTime),
                               Color.LightGray, 2f, Color.Black);
    }

    // An animated berry next to the total: golden or red, winged on the smallest
    // camera size, centred on `pos`.
    private static void DrawModeBerry(Vector2 pos)
    {
        var settings = TheoGuessrModule.Settings;
        // The winged sprite is chosen when the camera is the first camera size. Frame files are
        // numbered with two digits.
        bool normal = settings.Camera == SeedCode.CameraSizes[0];
        var (dir, frames, fps) = settings.Golden
            ? normal ? ("collectables/goldberry/wings", 9, 0.08f) : ("collectables/goldberry/idle", 6, 0.08f)
            : normal ? ("collectables/strawberry/wings", 9, 0.08f) : ("collectables/strawberry/normal", 7, 0.1f);
        int frame = (int) (Engine.Scene.RawTimeActive / fps) % frames;
        Draw.SpriteBatch.End();
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
        GFX.Game[$"{dir}{frame:00}"].DrawCentered(pos, Color.White, 6f);
        Draw.SpriteBatch.End();
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
    }

    // The last 30 berries as a grid of thumbnails, ten per row, each row centred,
    // with the split time (fastest gold, slowest red) and the chapter name.
    private const int ResultCols = 10, ResultRows = 3;
    private const float ResultThumb = 96f;
    private const float ResultCell = 176f;
    private const float ResultRow = 160f;

    private static void RenderResultSplits(float top)
    {
        List<long> splits = Hunt.Splits;
        if (splits.Count == 0)
            return;
        // Only the last 30 splits are drawn. best and worst still come from all of them, so a
        // shown split may be neither.
        int start = Math.Max(0, splits.Count - 30);
        int shown = splits.Count - start;
        long best = splits.Min(), worst = splits.Max();
        for (int i = start; i < splits.Count; i++)
        {
            int k = i - start;
            int row = k / ResultCols;
            int rowCount = Math.Min(ResultCols, shown - row * ResultCols);
            // For example, a last row of 4 has offsets -1.5 to 1.5 cells around x 960. x is the
            // label centre, and the thumbnail's left edge is x - 48.
            float x = 960f + ((k % ResultCols) - (rowCount - 1) / 2f) * ResultCell;
            float y = top + row * ResultRow;
            // A missing shot leaves just the black box.
            Texture2D shot = i < Hunt.Shots.Count ? Hunt.Shots[i] : null;
            Draw.Rect(x - Margin - 4f, y - 4f, ResultThumb + 8f, ResultThumb + 8f, Color.Black);
            if (shot != null)
            {
                Draw.SpriteBatch.End();
                Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
                Draw.SpriteBatch.Draw(shot, new Rectangle((int) (x - Margin), (int) y, (int) ResultThumb, (int) ResultThumb), Color.White);
                Draw.SpriteBatch.End();
                Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
            }
            ActiveFont.DrawOutline($"{i + 1}", new Vector2(x - Margin + 4f, y + 2f), Vector2.Zero,
                                   new Vector2(0.4f), Color.White, 2f, Color.Black);
            Color time = splits[i] == best ? Color.Gold : splits[i] == worst ? new Color(255, 120, 120) : Color.White;
            ActiveFont.DrawOutline(Hunt.FormatTime(splits[i]), new Vector2(x, y + ResultThumb + 18f),
                                   new Vector2(0.5f), new Vector2(0.5f), time, 2f, Color.Black);
            // Hunt.Queue[i] must exist for each split index.
            ActiveFont.DrawOutline(Fit(Hunt.Queue[i].Chapter.Label, ResultCell - 12f, 0.38f), new Vector2(x, y + ResultThumb + SplitLine),
                                   new Vector2(0.5f), new Vector2(0.38f), Color.LightGray, 2f, Color.Black);
        }
    }

    private static string Fit(string text, float width, float scale)
    {
        if (ActiveFont.Measure(text).X * scale <= width)
            return text;
        // Characters are removed until the text plus "..." fits, keeping at least one character.
        while (text.Length > 1 && ActiveFont.Measure(text + "...").X * scale > width)
            text = text[..^1];
        return text.TrimEnd() + "...";
    }

    private static void RenderResults()
    {
        // The finished run over a dimmed level.
        Draw.Rect(-10f, -10f, 1940f, 1100f, Color.Black * 0.65f);
        Vector2 center = new(0.5f);
        bool streak = Hunt.Overload;
        // live means a series with at least one split, and it moves everything up to make room for
        // the thumbnail grid.
        bool live = Hunt.Queue.Count > 1 && Hunt.Splits.Count > 0;
        float yMain = live ? 130f : 330f;
        float yTime = live ? 245f : 480f;
        float yAction = live ? 335f : 590f;
        float yOptions = live ? 1000f : 760f;
        ActiveFont.DrawOutline(Dialog.Clean(Hunt.TimedOut ? "THEOGUESSR_TIMEUP" : "THEOGUESSR_DONE"),
                               new Vector2(960f, yMain), center, new Vector2(2f), Color.White, 2f, Color.Black);
        string totalText = streak ? $"{Dialog.Clean("THEOGUESSR_BERRIES")}: {Hunt.Splits.Count}"
                         : Hunt.TimedOut ? $"{Dialog.Clean("THEOGUESSR_BERRIES")}: {Hunt.Splits.Count}/{Hunt.Queue.Count}"
                         : Hunt.FormatTime(Hunt.Ticks);
        ActiveFont.DrawOutline(totalText, new Vector2(960f, yTime), center, new Vector2(1.6f),
                               Color.White, 2f, Color.Black);
        DrawModeBerry(new Vector2(960f + ActiveFont.Measure(totalText).X * 0.8f + 70f, yTime));
        if (!live && !streak && !Hunt.TimedOut)
            ActiveFont.DrawOutline(
                Hunt.NewBest ? Dialog.Clean("THEOGUESSR_NEWBEST") :
                    Dialog.Clean("THEOGUESSR_BEST") + " " +
                        Hunt.FormatTime(TheoGuessrModule.Settings.Records.GetValueOrDefault(Hunt.Current.Key)),
                new Vector2(960f, yAction), center, Vector2.One, Color.Gold, 2f, Color.Black);
        else
        {
            // The seed code, with the best score in front of it under overload.
            string display = Hunt.Code;
            if (streak && Hunt.OverloadBest >= 0)
                display = Hunt.NewBest ? Dialog.Clean("THEOGUESSR_NEWBEST") + "   " + Hunt.Code
                    : $"{Dialog.Clean("THEOGUESSR_BEST")} {Hunt.ScoreBerries(Hunt.OverloadBest)}   {Hunt.Code}";
            if (display != "")
                ActiveFont.DrawOutline(display, new Vector2(960f, yAction),
                    center, Vector2.One, streak ? Color.Gold : Color.LightGray, 2f, Color.Black);
            RenderResultSplits(420f);
        }
        string[] options = { Dialog.Clean("THEOGUESSR_RETRY"), Dialog.Clean("THEOGUESSR_NEXT"), Dialog.Clean("THEOGUESSR_MENU_BACK") };
        var button = Input.GuiButton(Input.MenuConfirm);
        float padding = button.Width * 0.5f + 16f;
        float gap = 90f;
        float[] widths = options.Select(l => ActiveFont.Measure(l).X * 0.8f).ToArray();
        // Every option reserves the padding for the button icon, though it is drawn only beside
        // the selected one, so the row stays centred and does not shift as the choice moves.
        float total = padding * 3f + widths.Sum() + gap * 2f;
        float ox = 960f - total / 2f;
        for (int i = 0; i < options.Length; i++)
        {
            bool f = i == Hunt.DoneChoice;
            if (f)
                button.DrawJustified(new Vector2(ox, yOptions), new Vector2(0f, 0.5f), Color.White, 0.5f);
            ActiveFont.DrawOutline(options[i], new Vector2(ox + padding, yOptions), new Vector2(0f, 0.5f), new Vector2(0.8f), f ? Color.White : Color.Gray, 2f, Color.Black);
            ox += padding + widths[i] + gap;
        }
    }
}
