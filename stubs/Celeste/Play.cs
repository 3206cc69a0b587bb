// Stand-in for the game's gameplay: sessions, the save, levels built from the map data with their
// rooms, a player that the arrow keys move (no physics beyond that), strawberries, doors and the
// pause menu. Entities are drawn as plain coloured shapes. Not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste;

/// <summary>
/// Plays a chapter in simplified form. A Session names the map and room. LevelLoader turns the
/// session into a Level, which loads the room's entities from the map data, keeps the camera on the
/// player, and on leaving the room's bounds loads the neighbouring room or kills the player. Many
/// methods hand their plain body to the matching chain in On, so hooks can run around it. A berry
/// that follows the player long enough is recorded in SaveData and written to disk through UserIO.
/// </summary>
public class HiresSnow { }

public class Session
{
    public AreaKey Area;
    public string Level;
    public bool StartedFromBeginning;
    public PlayerInventory Inventory;
    public long Time;
    private readonly string checkpoint;
    private readonly HashSet<string> flags = new();

    public Session(AreaKey area, string checkpoint = null)
    {
        Area = area;
        this.checkpoint = checkpoint;
        var mode = AreaData.Get(area.ID).Mode[(int)area.Mode];
        Level = checkpoint ?? mode.MapData.Levels[0].Name;
        StartedFromBeginning = checkpoint == null;
        Inventory = mode.Inventory;
    }

    public MapData MapData => AreaData.Get(Area.ID).Mode[(int)Area.Mode].MapData;
    public LevelData LevelData => MapData.Get(Level);
    public void SetFlag(string flag, bool setTo = true) { if (setTo) flags.Add(flag); else flags.Remove(flag); }
    public bool GetFlag(string flag) => flags.Contains(flag);
    /// <summary>A new session from the same start, as restarting the chapter gives.</summary>
    public Session Restart() => new(Area, checkpoint);
}

public struct Assists
{
    public bool Invincible, MirrorMode;
}

public class SaveData
{
    public static SaveData Instance;
    public string Name;
    public int FileSlot;
    public Assists Assists;
    public List<string> Strawberries = new();

    public static void Start(SaveData data, int slot)
    {
        data.FileSlot = slot;
        Instance = data;
    }

    public void AddStrawberry(AreaKey area, EntityID strawberry, bool golden)
        => On.Celeste.SaveData.Chain_AddStrawberry((s, a, id, g) => s.Strawberries.Add($"{a.SID}|{(int)a.Mode}|{id.Level}:{id.ID}{(g ? "|golden" : "")}"))(this, area, strawberry, golden);
}

public static class UserIO
{
    /// <summary>Writes the save file under Saves/ (slot -1 is debug.celeste); the game's settings have no file here.</summary>
    public static void SaveHandler(bool file, bool settings) => On.Celeste.UserIO.Chain_SaveHandler((f, s) =>
    {
        if (!f || SaveData.Instance == null) return;
        var dir = Path.Combine(Everest.PathGame, "Saves");
        Directory.CreateDirectory(dir);
        var save = SaveData.Instance;
        File.WriteAllText(Path.Combine(dir, (save.FileSlot < 0 ? "debug" : save.FileSlot.ToString()) + ".celeste"),
            JsonSerializer.Serialize(new { save.Name, save.Strawberries }));
    })(file, settings);
}

public class VirtualRenderTarget
{
    public RenderTarget2D Target;
}

public static class GameplayBuffers
{
    public static readonly VirtualRenderTarget Level = new();
    public static void Create() => Level.Target = new RenderTarget2D(Engine.Instance.GraphicsDevice, 320, 180, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
}

public class LevelLoader : Scene
{
    private readonly Session session;
    public Player.IntroTypes? PlayerIntroTypeOverride;
    /// <summary>
    /// startPosition is ignored here, so the player always starts at the room's first spawn or its
    /// centre. The game's LevelLoader starts the player at that position.
    /// </summary>
    public LevelLoader(Session session, Vector2? startPosition = null) { this.session = session; }

    public override void Update()
    {
        // The level is built on the loader's second update, once RawTimeActive has grown past
        // zero, all on the game thread. The game's LevelLoader builds it on a separate loading
        // thread.
        if (RawTimeActive > 0f && Engine.Scene == this)
        {
            var level = new Level(session);
            level.LoadLevel(PlayerIntroTypeOverride ?? Player.IntroTypes.WakeUp, true);
            new FadeWipe(level, true);
            Engine.Scene = level;
        }
        base.Update();
    }
}

public class LevelExit : Scene
{
    public enum Mode { SaveAndQuit, GiveUp, Completed, Restart, GoldenBerryRestart }
    private Mode mode;
    private Session session;

    public LevelExit(Mode mode, Session session, HiresSnow snow = null)
        => On.Celeste.LevelExit.Chain_ctor((s, m, se, sn) => { s.mode = m; s.session = se; })(this, mode, session, snow);

    public override void Update()
    {
        Engine.Scene = mode is Mode.Restart or Mode.GoldenBerryRestart
            ? new LevelLoader(session.Restart())
            : new OverworldLoader(Overworld.StartMode.MainMenu);
        base.Update();
    }
}

public class Level : Scene
{
    public Session Session;
    public Rectangle Bounds;
    public readonly Camera Camera = new();
    public bool Frozen, Paused, PauseLock;
    public ScreenWipe Wipe;

    public Level(Session session)
    {
        Session = session;
        Add(new SpeedrunTimerDisplay());
        Add(new TotalStrawberriesDisplay());
    }

    public void DoScreenWipe(bool wipeIn, Action onComplete = null) => new FadeWipe(this, wipeIn, onComplete);

    /// <summary>Loads the session's room: its bounds and entities, and the player at its spawn unless one is there.</summary>
    public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false)
        => On.Celeste.Level.Chain_LoadLevel((s, i, f) => s.LoadRoom())(this, playerIntro, isFromLoader);

    private void LoadRoom()
    {
        var room = Session.LevelData;
        Bounds = room.Bounds;
        var offset = new Vector2(Bounds.X, Bounds.Y);
        foreach (var e in room.Entities)
        {
            Entity made = e.Name switch
            {
                "strawberry" or "SorbetHelper/ReturnBerry" or "goldenBerry" => new Strawberry(e, offset, new EntityID(room.Name, e.ID)),
                "heartGemDoor" => new HeartGemDoor(e, offset),
                "fakeWall" => new FakeWall(e, offset),
                "dashBlock" => new DashBlock(e, offset),
                "reflectionTentacles" => new ReflectionTentacles(e, offset),
                _ => null,
            };
            // A berry that follows the player from an earlier visit is not loaded twice.
            if (made is Strawberry b && (Entities.Any(o => o is Strawberry s && s.ID == b.ID) || Entities.Pending(o => o is Strawberry s && s.ID == b.ID)))
                continue;
            if (made != null) Add(made);
        }
        if (Tracker.GetEntity<Player>() == null && !Entities.Pending(e => e is Player))
        {
            var spawns = room.Spawns;
            Add(new Player(spawns.Count > 0 ? spawns[0] : Bounds.Center.ToVector2()));
        }
    }

    /// <summary>Back to the room's start: everything of the room is loaded again.</summary>
    public void Reload()
    {
        foreach (var e in Entities.Where(e => !e.TagCheck(Tags.Global)).ToList()) e.RemoveSelf();
        LoadLevel(Player.IntroTypes.Respawn);
    }

    public void Pause(int startIndex = 0, bool minimal = false)
    {
        Paused = true;
        var menu = new TextMenu();
        void Resume() { menu.RemoveSelf(); Paused = false; }
        void Exit(LevelExit.Mode mode) { menu.RemoveSelf(); menu.Focused = false; DoScreenWipe(false, () => Engine.Scene = new LevelExit(mode, Session)); }
        menu.Add(new TextMenu.Header(Dialog.Clean("menu_pause_title")));
        menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_resume")).Pressed(Resume));
        menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_restartarea")).Pressed(() => Exit(LevelExit.Mode.Restart)));
        menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_return")).Pressed(() => Exit(LevelExit.Mode.GiveUp)));
        menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_savequit")).Pressed(() => Exit(LevelExit.Mode.SaveAndQuit)));
        Everest.Events.Level.CreatePauseMenuButtons(this, menu, minimal);
        if (startIndex > 0 && startIndex < menu.Items.Count && menu.Items[startIndex].Hoverable) menu.Selection = startIndex;
        menu.OnCancel = menu.OnESC = menu.OnPause = Resume;
        Add(menu);
    }

    public override void Update() => On.Celeste.Level.Chain_Update(l => l.UpdateLevel())(this);

    private void UpdateLevel()
    {
        Entities.UpdateLists();
        if (!Paused && !PauseLock && Wipe == null && Input.Pause.Pressed)
        {
            Input.Pause.ConsumePress();
            Pause();
        }
        UpdateEntities(Paused ? Tags.PauseUpdate : Frozen ? Tags.FrozenUpdate : 0);
        if (!Paused && !Frozen) Session.Time += (long)(Engine.DeltaTime * TimeSpan.TicksPerSecond);
        var player = Tracker.GetEntity<Player>();
        if (player != null && !Frozen)
        {
            var cam = player.Position - new Vector2(160f, 90f);
            Camera.X = Calc.Clamp(cam.X, Bounds.Left, Math.Max(Bounds.Left, Bounds.Right - 320));
            Camera.Y = Calc.Clamp(cam.Y, Bounds.Top, Math.Max(Bounds.Top, Bounds.Bottom - 180));
        }
    }

    /// <summary>A player past the room's edge goes into the room there; with none, falling out of the bottom kills.</summary>
    public void EnforceBounds(Player player) => On.Celeste.Level.Chain_EnforceBounds((l, p) => l.KeepInRoom(p))(this, player);

    private void KeepInRoom(Player player)
    {
        if (Bounds.Contains((int)Math.Floor(player.X), (int)Math.Floor(player.Y - 1))) return;
        var next = Session.MapData.GetAt(player.Position - new Vector2(0f, 1f));
        if (next != null)
        {
            Session.Level = next.Name;
            foreach (var e in Entities.Where(e => !e.TagCheck(Tags.Global) && e is not Player && e is not Strawberry { Follower.HasLeader: true }).ToList())
                e.RemoveSelf();
            LoadLevel(Player.IntroTypes.Transition);
            return;
        }
        if (player.Y - 1 >= Bounds.Bottom && player.Die(Vector2.UnitY) != null) return;
        player.X = Calc.Clamp(player.X, Bounds.Left, Bounds.Right - 1);
        player.Y = Calc.Clamp(player.Y, Bounds.Top + 1, Bounds.Bottom);
    }

    public override void Render() => On.Celeste.Level.Chain_Render(l => l.RenderLevel())(this);

    private void RenderLevel()
    {
        var device = Engine.Instance.GraphicsDevice;
        var batch = Draw.SpriteBatch;
        device.SetRenderTarget(GameplayBuffers.Level.Target);
        device.Clear(new Color(12, 12, 20));
        batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, Camera.Matrix);
        RenderRoom();
        RenderEntities(e => !e.TagCheck(Tags.HUD));
        batch.End();
        device.SetRenderTarget(null);
        device.Clear(Color.Black);
        batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
        batch.Draw(GameplayBuffers.Level.Target, new Rectangle(0, 0, 1920, 1080), Color.White);
        if (Paused) Draw.Rect(-10f, -10f, 1940f, 1100f, Color.Black * 0.6f);
        batch.End();
        batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
        RenderEntities(e => e.TagCheck(Tags.HUD));
        batch.End();
    }

    /// <summary>The room's own look, made from its name so that each spot can be told apart: a tint, ground and ledges.</summary>
    private void RenderRoom()
    {
        int seed = StableHash(Session.Area.SID + "|" + Session.Level);
        var tint = new Color(40 + seed % 60, 40 + seed / 7 % 60, 60 + seed / 49 % 70);
        Draw.Rect(Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height, tint);
        var ground = new Color(tint.R / 2 + 60, tint.G / 2 + 40, tint.B / 3 + 20);
        for (int cx = 0; cx < Bounds.Width / 8; cx++)
            for (int cy = 0; cy < Bounds.Height / 8; cy++)
            {
                int h = StableHash($"{seed}:{cx / 3}:{cy / 2}");
                if (cy >= Bounds.Height / 8 - 2 - h % 2 || h % 11 == 0)
                    Draw.Rect(Bounds.X + cx * 8, Bounds.Y + cy * 8, 8, 8, (cx + cy) % 2 == 0 ? ground : ground * 0.85f);
            }
    }

    private static int StableHash(string s)
    {
        uint h = 2166136261;
        foreach (char c in s) h = (h ^ c) * 16777619;
        return (int)(h & 0x7FFFFFFF);
    }
}

public class StateMachine
{
    public int State;
}

public class Player : Entity
{
    public enum IntroTypes { Transition, Respawn, WalkInRight, WalkInLeft, Jump, WakeUp, Fall, None }
    public const int StNormal = 0, StFrozen = 17;
    private const float MoveSpeed = 120f;
    public Vector2 Speed;
    public readonly StateMachine StateMachine = new();

    public Player(Vector2 position)
    {
        Position = position;
        Collider = new Collider(8f, 11f, -4f, -11f);
    }

    public override void Update() => On.Celeste.Player.Chain_Update(p => p.Move())(this);

    private void Move()
    {
        Speed = StateMachine.State == StNormal ? Input.Aim * MoveSpeed : Vector2.Zero;
        var was = Position;
        Position += Speed * Engine.DeltaTime;
        // A shut heart door is the one thing that blocks.
        if (Scene.Entities.FindAll<HeartGemDoor>().Any(d => !d.Opened && CollideCheck(d))) Position = was;
        SceneAs<Level>()?.EnforceBounds(this);
    }

    public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true)
        => On.Celeste.Player.Chain_Die((p, d, e, r) => p.Kill(e))(this, direction, evenIfInvincible, registerDeathInStats);

    private PlayerDeadBody Kill(bool evenIfInvincible)
    {
        if (Scene == null || (!evenIfInvincible && SaveData.Instance != null && SaveData.Instance.Assists.Invincible)) return null;
        var body = new PlayerDeadBody(this);
        Scene.Add(body);
        RemoveSelf();
        return body;
    }

    public override void Render() => Draw.Rect(X - 4f, Y - 11f, 8f, 11f, StateMachine.State == StFrozen ? Color.LightBlue : new Color(172, 50, 50));
}

public class PlayerDeadBody : Entity
{
    public Action DeathAction;
    private float time;

    public PlayerDeadBody(Player player) { Position = player.Position; }

    public override void Update()
    {
        time += Engine.DeltaTime;
        if (time < 0.8f || !Active) return;
        Active = false;
        var level = SceneAs<Level>();
        (DeathAction ?? level.Reload)();
        RemoveSelf();
    }

    public override void Render() => Draw.Rect(X - 6f, Y - 6f, 12f, 4f, Color.White * (1f - time));
}

public class Follower
{
    public Player Leader;
    public bool HasLeader => Leader != null;
}

public class Strawberry : Entity
{
    public EntityID ID;
    public readonly bool Golden;
    public readonly Follower Follower = new();
    private float followed;
    private Coroutine collecting;

    public Strawberry(EntityData data, Vector2 offset, EntityID gid)
    {
        ID = gid;
        Golden = data.Name == "goldenBerry";
        Position = data.Position + offset;
        Collider = new Collider(12f, 12f, -6f, -6f);
        Depth = -100;
    }

    public void OnPlayer(Player player)
    {
        if (Follower.HasLeader || collecting != null) return;
        Follower.Leader = player;
        Audio.Play("event:/game/general/strawberry_touch");
    }

    public void OnCollect()
    {
        if (collecting != null) return;
        var level = SceneAs<Level>();
        SaveData.Instance?.AddStrawberry(level.Session.Area, ID, Golden);
        // A collect finishes even when the level freezes meanwhile.
        Tag |= Tags.FrozenUpdate;
        collecting = new Coroutine(CollectRoutine(0));
    }

    public IEnumerator CollectRoutine(int collectIndex) => On.Celeste.Strawberry.Chain_CollectRoutine((s, i) => s.Collect())(this, collectIndex);

    private IEnumerator Collect()
    {
        Audio.Play("event:/game/general/strawberry_get");
        for (float t = 0f; t < 0.6f; t += Engine.DeltaTime)
        {
            Y -= 20f * Engine.DeltaTime;
            yield return null;
        }
    }

    public override void Update()
    {
        if (collecting != null)
        {
            collecting.Update();
            if (!collecting.Finished) return;
            RemoveSelf();
            UserIO.SaveHandler(true, false);
            collecting = null;
            return;
        }
        var player = Scene.Tracker.GetEntity<Player>();
        if (!Follower.HasLeader)
        {
            if (player != null && CollideCheck(player)) OnPlayer(player);
            return;
        }
        if (Follower.Leader.Scene == null) { Follower.Leader = null; followed = 0f; return; }
        Position = Vector2.Lerp(Position, Follower.Leader.Position + new Vector2(-8f, -18f), 0.2f);
        followed += Engine.DeltaTime;
        // A berry other than the golden one is collected after one second of following. In the
        // game, a following berry is collected once the player stands on safe ground.
        if (!Golden && followed >= 1f) OnCollect();
    }

    public override void Render()
    {
        var color = Golden ? Color.Gold : collecting != null ? Color.White : new Color(230, 40, 60);
        Draw.Rect(X - 5f, Y - 5f, 10f, 10f, color);
        Draw.Rect(X - 3f, Y - 8f, 6f, 3f, Color.LimeGreen);
    }
}

public class HeartGemDoor : Entity
{
    public int Requires;
    public bool Opened;

    public HeartGemDoor(EntityData data, Vector2 offset)
    {
        Requires = data.Int("requires");
        Position = data.Position + offset;
        Collider = new Collider(data.Int("width", 16), data.Int("height", 184));
    }

    public override void Added(Scene scene) => On.Celeste.HeartGemDoor.Chain_Added((d, s) =>
    {
        d.Scene = s;
        d.Opened = s is Level level && level.Session.GetFlag("opened_heartgem_door_" + d.Requires);
    })(this, scene);

    public override void Render()
    {
        if (!Opened) Draw.Rect(X, Y, Collider.Width, Collider.Height, new Color(90, 150, 220));
    }
}

/// <summary>Walls, blocks and tentacles that the mod hides from its photos; here only shapes.</summary>
public class Shape : Entity
{
    private readonly Color color;

    public Shape(EntityData data, Vector2 offset, Color color)
    {
        this.color = color;
        Position = data.Position + offset;
        Collider = new Collider(data.Int("width", 16), data.Int("height", 16));
    }

    public override void Render() => Draw.Rect(X, Y, Collider.Width, Collider.Height, color);
}

public class FakeWall : Shape { public FakeWall(EntityData data, Vector2 offset) : base(data, offset, new Color(70, 60, 50)) { } }
public class DashBlock : Shape { public DashBlock(EntityData data, Vector2 offset) : base(data, offset, new Color(120, 90, 60)) { } }
public class ReflectionTentacles : Shape { public ReflectionTentacles(EntityData data, Vector2 offset) : base(data, offset, new Color(110, 40, 140)) { } }

public class SpeedrunTimerDisplay : Entity
{
    public SpeedrunTimerDisplay() { Tag = Tags.HUD | Tags.Global; }
    public override void Render()
    {
        var t = new TimeSpan(SceneAs<Level>().Session.Time);
        ActiveFont.DrawOutline($"{(int)t.TotalMinutes}:{t.Seconds:00}.{t.Milliseconds:000}", new Vector2(32f, 40f), Vector2.Zero, Vector2.One, Color.White, 2f, Color.Black);
    }
}

public class TotalStrawberriesDisplay : Entity
{
    public TotalStrawberriesDisplay() { Tag = Tags.HUD | Tags.Global; }
    public override void Render()
        => ActiveFont.DrawOutline($"x {SaveData.Instance?.Strawberries.Count ?? 0}", new Vector2(32f, 110f), Vector2.Zero, new Vector2(0.8f), Color.White, 2f, Color.Black);
}
