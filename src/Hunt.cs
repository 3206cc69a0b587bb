/*
 * Runs one berry hunt at a time as static state. Enabled chapters' map data becomes a pool of
 * strawberry targets, and the pool is arranged into a Queue, either randomly or cut from a seeded
 * arrangement. For each target, BeginCapture loads the berry's room and snapshots it behind a
 * black cover. Captured then reloads the chapter for the Intro phase, EndIntro starts the Hunt
 * phase, and the collect hook ends it through TargetCollected. Load's hooks act only while Active;
 * level update advances Ticks and runs the time limit and intermission countdown. The phases cycle
 * Capture, Intro, Hunt, Intermission, Wipe and back to Capture, and stop at Done when the queue
 * runs out or the time limit ends the run.
 */
using Celeste;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.TheoGuessr;

/// <summary>One hunt at a time. The state lives here; entering the level is just
/// LevelLoader with an already-complete session, and collecting is intercepted in the berry's collect routine.</summary>
public static class Hunt
{
    public class Target
    {
        public ChapterRef Chapter;
        public string Room;
        public int Id;
        public Vector2 Pos;
        /// <summary>
        /// Difficulty 0, 1 or 2, assigned by Targets from the berry's rank among its chapter's
        /// berries.
        /// </summary>
        public int Zone;
        // chain inputs: checkpoint seniority and the berry's order within it
        public int Cp, Order;
        /// <summary>
        /// A running count over every entity of every level in the map, berries or not, so it is
        /// unique within one chapter.
        /// </summary>
        public int At; // entity index in the map, tie-breaker only

        /// <summary>
        /// Used as the per-berry key in S.Records and as AlbumKey.
        /// </summary>
        public string Key => $"{Chapter.Key}:{Room}:{Id}";
        public AreaKey AreaKey => new(Chapter.Area.ID, Chapter.Mode);
    }

    public enum Phase { Wipe, Capture, Intro, Hunt, Intermission, Done }

    public static bool Active;
    public static Phase State;
    /// <summary>
    /// Current reads Queue[Index], so Queue must stay non-empty and Index in range while anything
    /// reads Current.
    /// </summary>
    public static List<Target> Queue = new();
    public static int Index;
    /// <summary>
    /// The hunt clock in TimeSpan ticks (100 ns). It advances only in the Hunt phase and runs at
    /// PausedSpeed while paused; Run resets it per run, not per berry.
    /// </summary>
    public static long Ticks;
    /// <summary>
    /// Set by EndIntro; a berry's split is Ticks minus this value at collection.
    /// </summary>
    public static long BerryStartTicks;
    public static readonly List<long> Splits = new();
    public static long LastSplit;
    public static bool NewBest;
    public static string Code = "";
    public const float IntermissionTime = 5f;
    public static float IntermissionLeft;
    /// <summary>
    /// Shared unseeded generator; seeded arrangements use their own Random so this one never
    /// disturbs them.
    /// </summary>
    static readonly Random rng = new();
    /// <summary>
    /// The throwaway SaveData made by Begin; OnSaveHandler compares the live instance against it to
    /// suppress file saves.
    /// </summary>
    static SaveData tempSave;

    /// <summary>
    /// Null until Grab runs for the current capture, which is what keeps Grab to one snapshot per
    /// target.
    /// </summary>
    public static Texture2D Pov;
    /// <summary>
    /// Owns every POV texture of the run; ClearShots disposes them all.
    /// </summary>
    public static readonly List<Texture2D> Shots = new();
    /// <summary>
    /// Larger crop kept only when the album lacks the target; it is saved and disposed on
    /// collection, or disposed unsaved by BeginCapture and Stop.
    /// </summary>
    static Texture2D albumShot;

    // asks the next capture render for a snapshot
    public static bool GrabRequest;

    /// <summary>
    /// A fixed id that tells the spawned golden apart from any golden placed in the map.
    /// </summary>
    public static readonly EntityID GoldenId = new("theoguessr-golden", 0);
    public static int DoneChoice = 1;

    /// <summary>
    /// Done clamps Index to the last entry so this stays valid after the final berry.
    /// </summary>
    public static Target Current => Queue[Index];

    static void ClearShots()
    {
        // Pov may point at one of these textures, so callers set Pov to null after clearing.
        foreach (var s in Shots) s.Dispose();
        Shots.Clear();
    }

    /// <summary>
    /// Folds the old per-chapter and per-level-set lists into line and mod lists. It returns early
    /// when all three old lists are empty, so settings are saved only when there was something to
    /// migrate.
    /// </summary>
    public static void MigrateSettings()
    {
        if (S.DisabledChapters.Count == 0 && S.EnabledLevelSets.Count == 0 && S.DisabledModChapters.Count == 0)
            return;
        foreach (var c in ChapterList.All)
        {
            // Disabling any one chapter of a line under the old lists disables that whole line.
            if (((c.Vanilla && S.DisabledChapters.Contains(c.VanillaId)) || S.DisabledModChapters.Contains(c.Key)) && !S.DisabledLines.Contains(c.Line.Key))
                S.DisabledLines.Add(c.Line.Key);
            if (S.EnabledLevelSets.Contains(c.LevelSet) && !S.EnabledMods.Contains(c.Mod))
                S.EnabledMods.Add(c.Mod);
        }
        // Emptying the old lists makes every later call take the early return.
        S.DisabledChapters.Clear();
        S.EnabledLevelSets.Clear();
        S.DisabledModChapters.Clear();
        TheoGuessrModule.Instance.SaveSettings();
    }

    static TheoGuessrSettings S => TheoGuessrModule.Settings;
    public static bool LineOn(PoolLine line) => S.EnabledMods.Contains(line.Mod) && !S.DisabledLines.Contains(line.Key);
    /// <summary>
    /// Vanilla chapter id 7 is left out of hunts when the dash setting is 1.
    /// </summary>
    public static bool ChapterEnabled(ChapterRef c) => LineOn(c.Line) && !(c.VanillaId == 7 && S.Dashes == 1);

    public static List<Target> Pool()
    {
        // Pool and SeedPool migrate first, so old settings are always folded in before filtering.
        MigrateSettings();
        return Targets(ChapterEnabled);
    }

    public static List<Target> SeedPool()
    {
        MigrateSettings();
        // Ignores the dash rule, so the seeded arrangement does not depend on the dash setting.
        return Targets(c => LineOn(c.Line));
    }

    public static List<Target> Targets(Func<ChapterRef, bool> filter)
    {
        var all = new List<Target>();
        foreach (var c in ChapterList.All)
        {
            if (!filter(c))
                continue;
            // Berries are read from map data, not a loaded level, so every room of the chapter
            // counts.
            var data = c.Area.Mode[(int)c.Mode].MapData;
            var ents = new List<(Target t, int cp, int order, int at)>();
            int at = 0;
            foreach (var lvl in data.Levels)
                foreach (var e in lvl.Entities)
                {
                    at++;
                    if (!ChapterList.IsBerry(e))
                        continue;
                    var t = new Target
                    {
                        Chapter = c,
                        Room = lvl.Name,
                        Id = e.ID,
                        Cp = e.Int("checkpointID", 0),
                        Order = e.Int("order", 0),
                        At = at,
                        Pos = new Vector2(lvl.Bounds.X, lvl.Bounds.Y) + e.Position,
                    };
                    ents.Add((t, e.Int("checkpointID", 0), e.Int("order", 0), at));
                }
            // difficulty by map position: the first half of the map is zone 0, the third quarter
            // zone 1, the last quarter zone 2.
            var ordered = ents.OrderBy(b => b.cp).ThenBy(b => b.order).ThenBy(b => b.at).ToList();
            // Example with 10 berries: ranks 0 to 4 get zone 0 (10/2 = 5), ranks 5 and 6 get zone
            // 1 (10*3/4 = 7), and ranks 7 to 9 get zone 2. A chapter with a single berry gets zone
            // 2, because both limits round down to 0.
            for (int i = 0; i < ordered.Count; i++)
                ordered[i].t.Zone = i < ordered.Count / 2 ? 0 : i < ordered.Count * 3 / 4 ? 1 : 2;
            // Zones were written onto the shared Target objects, so targets are added in map order
            // while keeping their ranked zones.
            all.AddRange(ents.Select(b => b.t));
        }
        return all;
    }

    public static bool Practice;
    static List<Target> practiceList;
    static int practiceIndex;
    public static bool ReturnToAlbum;
    public static string AlbumKey;

    /// <summary>
    /// With an empty pool it only logs and returns, leaving all state untouched.
    /// </summary>
    public static void Start()
    {
        var pool = Pool();
        Logger.Log(LogLevel.Info, "TheoGuessr", $"Pool: {pool.Count} berries");
        if (pool.Count == 0)
            return;
        Practice = false;
        BuildRun(pool, S.HasSeed);
        Begin();
        Run();
    }

    /// <summary>
    /// A fresh SaveData is started in slot -1 and remembered so the player's own file is not
    /// written while hunting.
    /// </summary>
    static void Begin()
    {
        SaveData.Start(new SaveData { Name = "TheoGuessr" }, -1);
        tempSave = SaveData.Instance;
        Active = true;
    }

    /// <summary>One berry, no run: used from the Album page.</summary>
    public static void StartPractice(List<Target> list, int index)
    {
        Practice = true;
        practiceList = list;
        practiceIndex = index;
        Queue = new List<Target> { list[index] };
        Code = "";
        Begin();
        Run();
    }

    public static void Captured() => BeginHunt();

    // mode 1 hunts single berries, mode 2 plays against a clock
    public static bool Overload => S.Mode == 2 && !Practice;

    // both timed modes stop at the minute limit; only overload keeps a score
    public static bool TimeLimited => !Practice && (S.Mode == 2 || (S.Mode == 0 && S.SeriesMinutes > 0));
    static int LimitMinutes => S.Mode == 2 ? S.Minutes : S.SeriesMinutes;
    /// <summary>
    /// The minute setting is used only if SeedCode.Minutes lists it; otherwise 10 minutes apply.
    /// Example: 5 listed gives 5 × 600,000,000 = 3,000,000,000 ticks.
    /// </summary>
    public static long Limit => (SeedCode.Minutes.Contains(LimitMinutes) ? LimitMinutes : 10) * TimeSpan.TicksPerMinute;

    // seeded runs are cut from one long arrangement, so a code replays the same order
    const int SeedQueue = 400;

    /// <summary>
    /// Mode 1 takes one random berry with no code. Other modes take a seed, either fixed from
    /// settings or a random 32-bit value, and build a 400-entry arrangement from the seed pool.
    /// </summary>
    static void BuildRun(List<Target> pool, bool fixedSeed)
    {
        if (S.Mode == 1)
        {
            Queue = BuildQueue(pool, 1, rng);
            Code = "";
            return;
        }
        uint s = fixedSeed ? S.Seed : (uint)rng.NextInt64(0, 1L << 32);
        var seedPool = SeedPool();
        // The uint seed is cast to int for Random, so the same seed always yields the same
        // arrangement for the same seed pool.
        var arrangement = BuildQueue(seedPool, SeedQueue, new Random((int)s));
        // Filtering after arranging keeps the seeded order for the enabled subset. Overload takes
        // up to all 400 entries, other modes take S.Length.
        Queue = arrangement.Where(t => ChapterEnabled(t.Chapter)).Take(Overload ? SeedQueue : S.Length).ToList();
        // always the whole pool, so the code identifies the road even if dash count was changed afterwards
        Code = SeedCode.Encode(SeedCode.FromSettings(s, seedPool));
        S.LastCode = Code;
    }

    /// <summary>
    /// Resets every per-run counter before the first capture; Queue and Code are left as built.
    /// </summary>
    static void Run()
    {
        ClearShots();
        Index = 0;
        Ticks = 0;
        Bonus = 0;
        overtimeChecked = false;
        TimedOut = false;
        Splits.Clear();
        NewBest = false;
        BeginCapture();
    }

    // Each pick rolls a difficulty zone and, when the pool spans several chapters,
    // avoids the chapter of the berry just played.
    const double NearChance = 0.6; // chance of zone 0
    /// <summary>
    /// Zone 2 gets the remaining 0.1.
    /// </summary>
    const double MidChance = 0.3;  // chance of zone 1, else zone 2
    /// <summary>
    /// Berries are drawn from a shuffled stash that refills only when it is empty, so every pool
    /// berry is drawn once before any repeats. Example: a roll of 0.75 is not below 0.6 but is
    /// below 0.9, so zone 1 is wanted.
    /// </summary>
    static List<Target> BuildQueue(List<Target> pool, int n, Random rng)
    {
        var queue = new List<Target>();
        var stash = new List<Target>();
        bool manyChapters = pool.Select(t => t.Chapter).Distinct().Count() > 1;
        while (queue.Count < n)
        {
            if (stash.Count == 0)
                stash = pool.OrderBy(_ => rng.Next()).ToList();
            var prev = queue.Count > 0 ? queue[^1].Chapter : null;
            double roll = rng.NextDouble();
            int zone = roll < NearChance ? 0 : roll < NearChance + MidChance ? 1 : 2;
            // Prefers the wanted zone outside the previous chapter; with one chapter only the zone
            // matters.
            int i = stash.FindIndex(t => (!manyChapters || t.Chapter != prev) && t.Zone == zone);
            if (i < 0)
                // no spot at this difficulty: take anything but the chapter just played in
                i = manyChapters ? stash.FindIndex(t => t.Chapter != prev) : 0;
            if (i < 0)
            {
                // the stash only holds the chapter just played: draw from the whole pool instead
                var rest = pool.Where(t => t.Chapter != prev).OrderBy(_ => rng.Next()).First();
                queue.Add(rest);
                continue;
            }
            queue.Add(stash[i]);
            stash.RemoveAt(i);
        }
        return queue;
    }

    /// <summary>
    /// coverOn keeps the black cover drawn; coverSawWipe records that the hunt's wipe-in has begun,
    /// so the cover is dropped only after that wipe ends.
    /// </summary>
    static string coverPhrase = "";
    static bool coverOn;
    static bool coverSawWipe;

    static string PickCoverPhrase()
    {
        // the dialog file holds the phrases; count them there rather than keep a second copy here
        int lines = 0;
        // Counts consecutive keys from 1 and stops at the first missing number; with none found
        // the phrase is "...".
        while (Dialog.Has($"THEOGUESSR_LOOKING_{lines + 1}"))
            lines++;
        return lines > 0 ? Dialog.Clean($"THEOGUESSR_LOOKING_{rng.Next(lines) + 1}") : "...";
    }

    /// <summary>
    /// -1 means no record exists for the current overload key.
    /// </summary>
    public static long OverloadBest = -1;
    /// <summary>
    /// Bests are kept apart per minutes, dashes, golden, camera setting and pool hash; changing any
    /// of these starts a fresh record. Calling Pool here also runs the settings migration.
    /// </summary>
    public static string OverloadKey =>
        $"overload|{S.Minutes}|{S.Dashes}|{(S.Golden ? 1 : 0)}|{S.Camera}|{SeedCode.Hash(Pool())}";

    /// <summary>Whole berries for a score: rounded up, so two berries and a hair already shows three.</summary>
    public static int ScoreBerries(long score) => (int)((score + Magnitude - 1) / Magnitude);

    /// <summary>
    /// Loads the target's room directly, and OnLoadLevel adds PovCapture because State is Capture.
    /// The previous POV and album crop are dropped, and GrabRequest is cleared so the snapshot
    /// waits for a fresh request.
    /// </summary>
    static void BeginCapture()
    {
        coverPhrase = PickCoverPhrase();
        coverOn = true;
        coverSawWipe = false;
        State = Phase.Capture;
        GrabRequest = false;
        Pov = null;
        albumShot?.Dispose(); albumShot = null;
        var session = new Session(Current.AreaKey, null) { Level = Current.Room, StartedFromBeginning = false };
        ApplyInventory(session);
        Engine.Scene = new LevelLoader(session);
    }

    public static void BeginHunt()
    {
        // Setting Intro before loading makes OnLoadLevel add HuntHud rather than PovCapture.
        State = Phase.Intro;
        IntroTime = 0;
        Engine.Scene = new LevelLoader(HuntSession());
    }

    public static float IntroTime;
    /// <summary>
    /// Example: one second spent paused adds 0.2 seconds to Ticks.
    /// </summary>
    public const float PausedSpeed = 0.2f;

    /// <summary>
    /// 10^12 ticks is 100,000 seconds, so one extra berry outweighs the time term whenever the last
    /// collect falls within that span.
    /// </summary>
    const long Magnitude = 1_000_000_000_000;
    static long lastCollectTicks;
    /// <summary>
    /// Stops Again and SmoothExit from starting a second wipe while one is running.
    /// </summary>
    static bool exiting;

    public static void EndIntro()
    {
        State = Phase.Hunt;
        // Ticks does not advance during Intro, so the split starts exactly where the hunt clock
        // resumes.
        BerryStartTicks = Ticks;
    }

    public static void HideCover()
    {
        coverOn = false;
    }

    /// <summary>
    /// A null room starts the session at the chapter's default start.
    /// </summary>
    static Session HuntSession()
    {
        string room = null;
        // Farewell berries start at their checkpoint room.
        if (Current.Chapter.VanillaId == 7 && Current.Cp > 0)
        {
            var cps = Current.Chapter.Area.Mode[(int)Current.Chapter.Mode].Checkpoints;
            // Cp is 1-based into the checkpoint array, so Cp 1 maps to cps[0]; out-of-range values
            // keep the default start.
            if (cps != null && Current.Cp <= cps.Length)
                room = cps[Current.Cp - 1].Level;
        }
        var session = new Session(Current.AreaKey, room);
        // Entering at level start only: a golden run starts in the room holding the chapter's golden berry.
        if (S.Golden && room == null)
        {
            // If the map has no goldenBerry entity, the session stays at the default start.
            var g = GoldenRoom();
            if (g != null)
                session.Level = g;
        }
        ApplyInventory(session);
        return session;
    }

    static string GoldenRoom() => Current.Chapter.Area.Mode[(int)Current.Chapter.Mode].MapData.Levels
        .FirstOrDefault(l => l.Entities.Any(e => e.Name == "goldenBerry"))?.Name;

    /// <summary>
    /// Decided by the current target's chapter. Example: with the setting at 1, a vanilla chapter
    /// gets 1 dash with refills on, while a mod chapter that already has 2 dashes keeps 2.
    /// </summary>
    public static void ApplyInventory(Session session)
    {
        var inv = session.Inventory;
        // Vanilla chapters get exactly the chosen dashes; mod chapters keep at least their own count.
        if (Current.Chapter.Vanilla)
        {
            inv.Dashes = S.Dashes;
            if (S.Dashes == 1)
                inv.NoRefills = false;
        }
        else
            inv.Dashes = Math.Max(S.Dashes, inv.Dashes);
        session.Inventory = inv;
    }

    /// <summary>
    /// Makes the near-target test at the limit run once per run; Run clears it.
    /// </summary>
    static bool overtimeChecked;

    // near the target in the last ten seconds, 30% of that time is granted as overtime
    const long BonusWindow = 100_000_000;
    /// <summary>
    /// Extra ticks past Limit; the run ends at Limit + Bonus.
    /// </summary>
    public static long Bonus;
    public static bool TimedOut;

    /// <summary>
    /// Runs after the berry's collect routine finishes. It saves the album crop, records the split,
    /// checks the limit, stores per-berry bests, then either starts an intermission or ends the
    /// run.
    /// </summary>
    static void TargetCollected(Level level)
    {
        if (albumShot != null)
        {
            Album.Save(Current, albumShot);
            albumShot.Dispose(); albumShot = null;
        }
        LastSplit = Ticks - BerryStartTicks;
        Splits.Add(LastSplit);
        lastCollectTicks = Ticks;
        if (TimeLimited)
        {
            Bonus = 0; // overtime ends with the collect
            // Running out of time with berries left ends the run as a time-up; collecting the last
            // berry goes on to the normal Done path even past the limit.
            if (Ticks >= Limit && Index + 1 < Queue.Count)
            {
                TimeUp(level);
                return;
            }
        }
        if (S.Mode == 1 || Practice)
        {
            var key = Current.Key;
            // Mode 1 and practice keep the lowest split per berry key.
            if (!S.Records.TryGetValue(key, out var best) || LastSplit < best)
            {
                S.Records[key] = LastSplit;
                NewBest = true;
            }
        }
        Index++;
        if (Index < Queue.Count)
        {
            State = Phase.Intermission;
            IntermissionLeft = IntermissionTime;
        }
        else
        {
            State = Phase.Done;
            DoneChoice = 1;
            if (S.Mode == 0 && !Practice)
                S.LastRun = Ticks;
            Index = Queue.Count - 1;
            // Frozen stops the level and PauseLock blocks the pause menu while the Done screen
            // shows.
            level.Frozen = true;
            level.PauseLock = true;
        }
        TheoGuessrModule.Instance.SaveSettings();
    }

    /// <summary>
    /// Near the target means being in its room or having the berry following the player. Bonus
    /// grows only during frames that end inside the last 10 seconds and start before the limit.
    /// Staying near for the whole window earns 0.3 × 10 s = 3 s.
    /// </summary>
    static void LimitTick(Level level, long dt, bool canEnd)
    {
        var berry = FindBerry(level);
        bool here = level.Session.Level == Current.Room || (berry is { Follower.HasLeader: true });
        if (here && Ticks > Limit - BonusWindow && Ticks - dt < Limit)
            Bonus += dt * 3 / 10; // 30% of the time spent near the target
        if (Ticks < Limit)
            return;
        if (!overtimeChecked)
        {
            // judged once when the clock runs out: overtime only counts while still near the target
            overtimeChecked = true;
            // Being away at the moment of the limit voids the whole bonus, so the run ends on the
            // next unpaused frame.
            if (!here)
                Bonus = 0;
        }
        // end only while unpaused
        if (canEnd && Ticks >= Limit + Bonus)
            TimeUp(level);
    }

    /// <summary>
    /// Non-overload runs only stop and save. Overload also computes the score and compares it with
    /// the stored best for the current key.
    /// </summary>
    static void TimeUp(Level level)
    {
        State = Phase.Done;
        DoneChoice = 1;
        TimedOut = true;
        level.Frozen = true;
        level.PauseLock = true;
        if (!Overload)
        {
            TheoGuessrModule.Instance.SaveSettings();
            return;
        }
        // more berries win first, then an earlier last collect
        var score = Splits.Count * Magnitude - (Splits.Count > 0 ? lastCollectTicks : 0);
        var key = OverloadKey;
        OverloadBest = S.Records.TryGetValue(key, out var b) ? b : -1;
        NewBest = Splits.Count > 0 && score > OverloadBest;
        if (NewBest)
        {
            S.Records[key] = score;
            OverloadBest = score;
        }
        TheoGuessrModule.Instance.SaveSettings();
    }

    /// <summary>
    /// The phases in which the player is not hunting.
    /// </summary>
    static bool Protected => Active && (State == Phase.Capture || State == Phase.Intermission || State == Phase.Wipe);

    /// <summary>Celeste.SaveData.Instance is a global, and level code reads it directly.</summary>
    static T WithInvincible<T>(Func<T> call)
    {
        if (!Protected || SaveData.Instance == null)
            return call();
        // The previous assist value is restored in finally, so it comes back even if the wrapped
        // call throws.
        bool was = SaveData.Instance.Assists.Invincible;
        SaveData.Instance.Assists.Invincible = true;
        try { return call(); }
        finally { SaveData.Instance.Assists.Invincible = was; }
    }

    /// <summary>
    /// Bounds enforcement and player updates run with the Invincible assist during protected
    /// phases.
    /// </summary>
    static void OnEnforceBounds(On.Celeste.Level.orig_EnforceBounds orig, Level self, Player player)
        => WithInvincible(() => { orig(self, player); return 0; });

    static void OnPlayerUpdate(On.Celeste.Player.orig_Update orig, Player self)
        => WithInvincible(() => { orig(self); return 0; });

    /// <summary>
    /// Practice remembers its berry key so the album can reopen on it; this needs Current to be
    /// valid. The textures are disposed and the hunt state is released.
    /// </summary>
    public static void Stop()
    {
        if (Practice)
        {
            ReturnToAlbum = true;
            AlbumKey = Current.Key;
        }
        Practice = false;
        Active = false; ClearShots();
        Pov = null;
        albumShot?.Dispose(); albumShot = null;
    }

    public static void Exit()
    {
        Stop();
        Audio.SetMusic(null);
        Audio.SetAmbience(null);
        Engine.Scene = new OverworldLoader(Overworld.StartMode.MainMenu);
    }

    /// <summary>The entity id ties the berry instance to the target.</summary>
    public static Strawberry FindBerry(Level level)
    {
        foreach (var e in level.Entities.FindAll<Strawberry>())
            if (e.ID.Level == Current.Room && e.ID.ID == Current.Id)
                return e;
        return null;
    }

    /// <summary>
    /// Falls back to the map-data position when the berry entity is absent.
    /// </summary>
    public static Vector2 TargetWorldPos(Level level) => FindBerry(level)?.Position ?? Current.Pos;

    /// <summary>Frame the POV on the target, clamped to the level so only in-level pixels ever show.</summary>
    public static void AimCamera(Level level)
    {
        // The view is 320 by 180 pixels. Example: a target at (100, 50) in a level with bounds
        // starting at (0, 0) gives a camera at (-60, -40), clamped to (0, 0). Max keeps the clamp
        // range valid for levels smaller than the view.
        var b = level.Bounds;
        var cam = TargetWorldPos(level) - new Vector2(160, 90);
        cam.X = Calc.Clamp(cam.X, b.Left, Math.Max(b.Left, b.Right - 320));
        cam.Y = Calc.Clamp(cam.Y, b.Top, Math.Max(b.Top, b.Bottom - 180));
        level.Camera.Position = Calc.Floor(cam);
    }

    static void Grab(Level level)
    {
        // Grab is called before orig(self) renders, so this buffer still holds the previously
        // rendered frame.
        var buf = GameplayBuffers.Level.Target;
        // A square of S.Camera × 8 pixels, capped to the buffer; a setting of 6 gives 48 pixels,
        // centred on the target and clamped inside the buffer.
        int size = Math.Min(S.Camera * 8, Math.Min(buf.Width, buf.Height));
        var tp = TargetWorldPos(level) - level.Camera.Position;
        int x = Calc.Clamp((int)Math.Round(tp.X) - size / 2, 0, buf.Width - size);
        int y = Calc.Clamp((int)Math.Round(tp.Y) - size / 2, 0, buf.Height - size);

        Pov = Crop(buf, new Rectangle(x, y, size, size));
        Shots.Add(Pov);
        if (S.Debug)
            DumpPov(level, new Rectangle(x, y, size, size));
        if (!Album.Has(Current))
        {
            int alb = Math.Min(88, Math.Min(buf.Width, buf.Height));
            int ax = Calc.Clamp((int)Math.Round(tp.X) - alb / 2, 0, buf.Width - alb);
            int ay = Calc.Clamp((int)Math.Round(tp.Y) - alb / 2, 0, buf.Height - alb);
            albumShot = Crop(buf, new Rectangle(ax, ay, alb, alb));
        }
    }

    /// <summary>
    /// Copies pixels from the render target into a new texture owned by the caller, who must
    /// dispose it.
    /// </summary>
    static Texture2D Crop(RenderTarget2D buf, Rectangle r)
    {
        var px = new Color[r.Width * r.Height];
        buf.GetData(0, r, px, 0, px.Length);
        var tex = new Texture2D(Engine.Graphics.GraphicsDevice, r.Width, r.Height);
        tex.SetData(px);
        return tex;
    }

    static void DumpPov(Level level, Rectangle crop)
    {
        try
        {
            // A failed debug dump is logged as a warning and never interrupts the capture.
            var dir = Path.Combine(Everest.PathGame, "theoguessr-debug");
            Directory.CreateDirectory(dir);
            using (var f = File.Create(Path.Combine(dir, $"pov_{Index + 1}_{Current.Chapter.Area.ID}_{Current.Room}_{Current.Id}.png")))
                Pov.SaveAsPng(f, Pov.Width, Pov.Height);
            Logger.Log(LogLevel.Info, "TheoGuessr",
                $"POV {Index + 1}: {Current.Chapter.Key} room {Current.Room} id {Current.Id} | level room {level.Session.Level} " +
                $"bounds {level.Bounds} cam {level.Camera.Position} berry {TargetWorldPos(level)} data {Current.Pos} crop {crop}");
        }
        catch (Exception ex)
        {
            Logger.Log(LogLevel.Warn, "TheoGuessr", $"POV dump failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Unload removes exactly the same handlers.
    /// </summary>
    public static void Load()
    {
        On.Celeste.Level.LoadLevel += OnLoadLevel;
        On.Celeste.Level.Update += OnLevelUpdate;
        On.Celeste.Level.Render += OnLevelRender;
        On.Monocle.Scene.Render += OnSceneRender;
        On.Celeste.Strawberry.CollectRoutine += OnCollectRoutine;
        On.Celeste.Player.Die += OnDie;
        On.Celeste.Level.EnforceBounds += OnEnforceBounds;
        On.Celeste.Player.Update += OnPlayerUpdate;
        On.Celeste.SaveData.AddStrawberry_AreaKey_EntityID_bool += OnAddStrawberry;
        On.Celeste.UserIO.SaveHandler += OnSaveHandler;
        On.Celeste.HeartGemDoor.Added += OnDoorAdded;
        On.Celeste.LevelExit.ctor += OnLevelExit;
        Everest.Events.Level.OnCreatePauseMenuButtons += OnPauseMenu;
    }

    public static void Unload()
    {
        On.Celeste.Level.LoadLevel -= OnLoadLevel;
        On.Celeste.Level.Update -= OnLevelUpdate;
        On.Celeste.Level.Render -= OnLevelRender;
        On.Monocle.Scene.Render -= OnSceneRender;
        On.Celeste.Strawberry.CollectRoutine -= OnCollectRoutine;
        On.Celeste.Player.Die -= OnDie;
        On.Celeste.Level.EnforceBounds -= OnEnforceBounds;
        On.Celeste.Player.Update -= OnPlayerUpdate;
        On.Celeste.SaveData.AddStrawberry_AreaKey_EntityID_bool -= OnAddStrawberry;
        On.Celeste.UserIO.SaveHandler -= OnSaveHandler;
        On.Celeste.HeartGemDoor.Added -= OnDoorAdded;
        On.Celeste.LevelExit.ctor -= OnLevelExit;
        Everest.Events.Level.OnCreatePauseMenuButtons -= OnPauseMenu;
    }

    static void OnLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level self, Player.IntroTypes intro, bool isFromLoader)
    {
        orig(self, intro, isFromLoader);
        // isFromLoader skips room transitions inside a level, so each load adds only one
        // component.
        if (!Active || !isFromLoader)
            return;
        if (State == Phase.Capture)
            self.Add(new PovCapture());
        else
            self.Add(new HuntHud());
    }

    public static Strawberry SpawnGolden(Level level, Player player)
    {
        // The position is relative to the room because the Strawberry constructor adds the room
        // offset; the result is 16 pixels above the player.
        var data = new EntityData
        {
            Name = "goldenBerry",
            ID = GoldenId.ID,
            Level = level.Session.LevelData,
            Position = player.Position - new Vector2(level.Bounds.X, level.Bounds.Y) + new Vector2(0, -16),
            Values = new(),
            Nodes = Array.Empty<Vector2>(),
        };
        var gold = new Strawberry(data, new Vector2(level.Bounds.X, level.Bounds.Y), GoldenId);
        level.Add(gold);
        // only the spawned golden may stay: every other golden in the level is removed
        foreach (var e in level.Entities.FindAll<Strawberry>())
            if (e.Golden && !e.ID.Equals(GoldenId))
                e.RemoveSelf();
        return gold;
    }

    static Strawberry OurGolden(Level level) => level.Entities.FindAll<Strawberry>().FirstOrDefault(b => b.ID.Equals(GoldenId));

    static IEnumerator OnCollectRoutine(On.Celeste.Strawberry.orig_CollectRoutine orig, Strawberry self, int collectIndex)
    {
        var level = self.SceneAs<Level>();
        // Before the target's collect animation runs, a carried golden is collected too.
        if (Active && State == Phase.Hunt && S.Golden && level != null && self.ID.Level == Current.Room && self.ID.ID == Current.Id)
        {
            var gold = OurGolden(level);
            if (gold != null && gold.Follower.HasLeader)
                gold.OnCollect(); // the carried golden is collected along with the target
        }
        var inner = orig(self, collectIndex);
        // Yields each step of the original routine unchanged, so state changes wait until the
        // collect animation ends.
        while (inner.MoveNext())
            yield return inner.Current;
        // Also checks area SID and mode, so a berry with the same room and id in another chapter
        // does not count.
        if (Active && State == Phase.Hunt && level != null
            && level.Session.Area.SID == Current.Chapter.SID && level.Session.Area.Mode == Current.Chapter.Mode
            && self.ID.Level == Current.Room && self.ID.ID == Current.Id)
            TargetCollected(level);
    }

    static PlayerDeadBody OnDie(On.Celeste.Player.orig_Die orig, Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats)
    {
        // orig returns null when the player survives, for example under the forced invincibility
        // of protected phases.
        var body = WithInvincible(() => orig(self, direction, evenIfInvincible, registerDeathInStats));
        if (body != null && Active && State == Phase.Hunt && S.Golden)
        {
            // a golden death restarts the berry from the hunt's own entry
            body.DeathAction = () => Engine.Scene = new LevelLoader(HuntSession()) { PlayerIntroTypeOverride = Player.IntroTypes.Respawn };
        }
        return body;
    }

    static void OnAddStrawberry(On.Celeste.SaveData.orig_AddStrawberry_AreaKey_EntityID_bool orig, SaveData self, AreaKey area, EntityID strawberry, bool golden)
    {
        // While hunting, nothing is recorded as a collected berry in save data.
        if (!Active)
            orig(self, area, strawberry, golden);
    }

    static void OnDoorAdded(On.Celeste.HeartGemDoor.orig_Added orig, HeartGemDoor self, Scene scene)
    {
        // Sets the session flag named after the door's Requires value before the door's own Added
        // runs.
        if (Active && scene is Level level)
            level.Session.SetFlag("opened_heartgem_door_" + self.Requires, true);
        orig(self, scene);
    }

    static void OnSaveHandler(On.Celeste.UserIO.orig_SaveHandler orig, bool file, bool settings)
    {
        // File saves are dropped while the temporary SaveData is live; settings saves always go
        // through.
        orig(file && (SaveData.Instance == null || SaveData.Instance != tempSave), settings);
    }

    static void OnLevelExit(On.Celeste.LevelExit.orig_ctor orig, LevelExit self, LevelExit.Mode mode, Session session, HiresSnow snow)
    {
        // restarts stay in the hunt, any other exit ends it
        if (Active && mode != LevelExit.Mode.Restart && mode != LevelExit.Mode.GoldenBerryRestart)
            Stop();
        orig(self, mode, session, snow);
    }

    static void OnPauseMenu(Level level, TextMenu menu, bool minimal)
    {
        if (!Active)
            return;
        // Buttons are found by their localized label, so they are removed only when the labels
        // match exactly.
        string saveQuit = Dialog.Clean("menu_pause_savequit");
        string returnToMap = Dialog.Clean("menu_pause_return");
        foreach (var item in menu.Items.ToList())
            if (item is TextMenu.Button button && (button.Label == saveQuit || button.Label == returnToMap))
                menu.Remove(item);
        var quit = new TextMenu.Button(Dialog.Clean("THEOGUESSR_QUIT"));
        menu.Add(quit);
        // Remembered so that backing out of the confirmation reopens the pause menu on the quit
        // entry.
        int quitIndex = menu.IndexOf(quit);
        quit.Pressed(() =>
        {
            menu.RemoveSelf();
            ConfirmQuit(level, quitIndex, minimal);
        });
    }

    static void ConfirmQuit(Level level, int returnIndex, bool minimal)
    {
        // No is selected first. Cancel, Escape and Pause all close the confirmation and reopen the
        // pause menu.
        var confirm = new TextMenu { AutoScroll = false, Position = new Vector2(960, 440) };
        confirm.Add(new TextMenu.Header(Dialog.Clean("THEOGUESSR_QUIT_TITLE")));
        confirm.Add(new TextMenu.Button(Dialog.Clean("THEOGUESSR_QUIT_YES")).Pressed(() =>
        {
            // Unfocusing stops further input on the menu during the exit wipe.
            confirm.Focused = false;
            SmoothExit(level);
        }));
        var no = new TextMenu.Button(Dialog.Clean("THEOGUESSR_QUIT_NO"));
        no.Pressed(() => confirm.OnCancel());
        confirm.Add(no);
        confirm.Selection = confirm.IndexOf(no);
        confirm.OnCancel = confirm.OnESC = confirm.OnPause = () =>
        {
            Audio.Play("event:/ui/main/button_back");
            confirm.RemoveSelf();
            level.Pause(returnIndex, minimal);
        };
        level.Add(confirm);
    }

    /// <summary>
    /// With same set, the current Queue is replayed from index 0 by Run. Otherwise practice
    /// advances its list, and a run builds a new queue with a random seed even when a fixed seed is
    /// set.
    /// </summary>
    public static void Again(Level level, bool same) // same = retry this berry, otherwise the next one is loaded
    {
        if (exiting)
            return;
        exiting = true;
        Logger.Log(LogLevel.Info, "TheoGuessr", same ? "Retry" : "Next");
        Unfreeze(level);
        Audio.SetMusic(null);
        Audio.SetAmbience(null);
        level.DoScreenWipe(false, () =>
        {
            exiting = false;
            if (!same && Practice)
            {
                // practice moves on to the next entry of its list
                practiceIndex = (practiceIndex + 1) % practiceList.Count;
                Queue = new List<Target> { practiceList[practiceIndex] };
            }
            else if (!same)
                BuildRun(Pool(), false);
            Run();
        });
    }

    /// <summary>Frozen is normally released by the level's own state machine; this level is starting over instead.</summary>
    static void Unfreeze(Level level)
    {
        // The player is deactivated before unfreezing so it stays still through the wipe.
        if (level.Frozen)
        {
            var player = level.Tracker.GetEntity<Player>();
            if (player != null)
                player.Active = false;
            level.Frozen = false;
        }
    }

    public static void SmoothExit(Level level)
    {
        if (exiting)
            return;
        exiting = true;
        Unfreeze(level);
        Audio.SetMusic(null);
        Audio.SetAmbience(null);
        // The flag is cleared in the wipe callback, just before the exit.
        level.DoScreenWipe(false, () => { exiting = false; Exit(); });
    }

    public static string FormatTime(long ticks)
    {
        // Example: 754,320,000 ticks is 75.432 s, shown as "1:15.432".
        var t = new TimeSpan(ticks);
        return $"{(int)t.TotalMinutes}:{t.Seconds:00}.{t.Milliseconds:000}";
    }

    static void OnLevelRender(On.Celeste.Level.orig_Render orig, Level self)
    {
        // During capture the camera is re-aimed on every render, and the snapshot is taken once,
        // on the first render after GrabRequest is set.
        bool capture = Active && State == Phase.Capture;
        if (capture)
        {
            AimCamera(self);
            if (GrabRequest && Pov == null)
                Grab(self);
        }
        orig(self);
        if (capture)
            // the capture stays hidden behind the black cover
            DrawCover(1f, true);
        else if (Active && State == Phase.Hunt && coverOn)
        {
            // In the hunt, the cover fades with the wipe-in, at alpha 1 minus the wipe percent and
            // without the black fill.
            var w = self.Wipe;
            if (w != null && w.WipeIn)
            {
                coverSawWipe = true;
                DrawCover(1f - w.Percent, false);
            }
            else if (coverSawWipe)
                coverOn = false; // the wipe has opened: the level is the thing now
        }
    }

    static void OnSceneRender(On.Monocle.Scene.orig_Render orig, Scene self)
    {
        // Covers the loading screen while the next level is prepared.
        orig(self);
        // the loader's screen gets the cover too
        if (self is LevelLoader && Active && coverOn)
            DrawCover(1f, true);
    }

    /// <summary>Mod and chapter name, plus the side letter when the chapter has more than one side.</summary>
    static string CoverChapter()
    {
        var area = Current.Chapter.Area;
        string s = ChapterList.ModLabel(Current.Chapter.Mod) + " / " + Dialog.Clean(area.Name);
        // The side letter comes from the mode index, so 0 gives A, 1 gives B and 2 gives C.
        if (area.Mode.Count(m => m?.MapData != null) > 1)
            s += " / " + (char)('A' + (int)Current.Chapter.Mode);
        return s;
    }

    static void DrawCover(float alpha, bool black)
    {
        // Drawn in the 1920 by 1080 screen space; the rectangle overshoots each edge by 10 pixels.
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
        if (black)
            Draw.Rect(-10, -10, 1940, 1100, Color.Black);
        ActiveFont.Draw(coverPhrase, new Vector2(960, 540), new Vector2(0.5f), Vector2.One, Color.White * 0.6f * alpha);
        // The chapter line needs Current, so it is drawn only while active with a non-empty queue.
        if (Active && Queue.Count > 0)
            ActiveFont.Draw(CoverChapter(), new Vector2(960, 620), new Vector2(0.5f), new Vector2(0.8f), Color.White * 0.45f * alpha);
        Draw.SpriteBatch.End();
    }

    static void OnLevelUpdate(On.Celeste.Level.orig_Update orig, Level self)
    {
        if (Active)
            ApplyInventory(self.Session); // re-applied every frame so the chosen dashes hold
        orig(self);
        if (!Active)
            return;
        if (State == Phase.Hunt)
        {
            float speed = self.Paused ? PausedSpeed : 1f;
            // Unscaled raw delta. Example: at 60 frames per second, 1/60 s gives 166,666 ticks, or
            // 33,333 while paused.
            long dt = (long)(Engine.RawDeltaTime * speed * TimeSpan.TicksPerSecond);
            Ticks += dt;
            if (TimeLimited)
                LimitTick(self, dt, !self.Paused);
        }
        else if (State == Phase.Intermission && !self.Paused)
        {
            IntermissionLeft -= Engine.RawDeltaTime;
            if (IntermissionLeft <= 0)
            {
                // Switching to Wipe first stops this block from re-triggering and makes Protected
                // hold until the FadeWipe's completion callback starts the next capture.
                State = Phase.Wipe;
                new FadeWipe(self, false, BeginCapture);
            }
        }
    }
}
