// Stand-in for the game's engine Monocle: a plain version of what the mod calls, written from its
// calls, on MonoGame. Not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Monocle;

/// <summary>
/// Runs a fixed 60 fps loop on MonoGame: each Update reads the keyboard, swaps in any scene
/// assigned to Engine.Scene, then updates the current scene, and each Draw renders that scene to
/// the back buffer. The scene swap comes before any scene update, whereas Monocle swaps after the
/// current scene has updated. Scenes queue entity additions and removals in EntityList and apply
/// them between entity updates. Coroutines, buttons and the atlas are read from inside those
/// updates.
/// </summary>
public class Engine : Game
{
    public static Engine Instance { get; private set; }
    public static GraphicsDeviceManager Graphics { get; private set; }
    public static Matrix ScreenMatrix = Matrix.Identity;
    /// <summary>
    /// Neither step is ever recomputed here, so every frame counts exactly 1/60 s. Monocle sets
    /// RawDeltaTime from each frame's elapsed time and scales DeltaTime by its time rates.
    /// </summary>
    public static float DeltaTime = 1f / 60f, RawDeltaTime = 1f / 60f;
    public static event Action<char> TextInput;
    private static Scene scene, nextScene;
    private readonly Func<Scene> first;

    public static Scene Scene { get => scene; set => nextScene = value; }

    static Engine()
    {
        // SDL2-CS asks for "SDL2"; it must be the libSDL2 that MonoGame loaded, or the clipboard has
        // no video subsystem.
        NativeLibrary.SetDllImportResolver(typeof(SDL2.SDL).Assembly, (name, asm, path) =>
            name == "SDL2" && NativeLibrary.TryLoad("libSDL2-2.0.so.0", typeof(Game).Assembly, DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.SafeDirectories, out var h) ? h : IntPtr.Zero);
    }

    /// <summary>A window of the given size showing the 1920x1080 UI space; the first scene is made once the device exists.</summary>
    public Engine(int width, int height, Func<Scene> first)
    {
        Instance = this;
        this.first = first;
        Graphics = new GraphicsDeviceManager(this) { PreferredBackBufferWidth = width, PreferredBackBufferHeight = height };
        Graphics.PreparingDeviceSettings += (_, e) => e.GraphicsDeviceInformation.PresentationParameters.RenderTargetUsage = RenderTargetUsage.PreserveContents;
        IsFixedTimeStep = true;
        TargetElapsedTime = TimeSpan.FromSeconds(1.0 / 60.0);
        Window.Title = "TheoGuessr (game stand-in)";
    }

    protected override void Initialize()
    {
        base.Initialize();
        ScreenMatrix = Matrix.CreateScale(GraphicsDevice.PresentationParameters.BackBufferWidth / 1920f);
        Monocle.Draw.Initialize(GraphicsDevice);
        Celeste.GameplayBuffers.Create();
        Window.TextInput += (_, e) => TextInput?.Invoke(e.Character);
        Scene = first();
    }

    protected override void Update(GameTime gameTime)
    {
        Input.Update();
        if (nextScene != scene)
        {
            scene?.End();
            scene = nextScene;
            scene?.Begin();
        }
        scene?.Update();
        base.Update(gameTime);
    }

    protected override void Draw(GameTime gameTime)
    {
        GraphicsDevice.SetRenderTarget(null);
        scene?.Render();
        base.Draw(gameTime);
    }

    /// <summary>One frame at 60 fps without waiting for the clock (a test or script drives it).</summary>
    public void Frame()
    {
        var t = new GameTime(TimeSpan.Zero, TargetElapsedTime);
        Update(t);
        Draw(t);
    }

    /// <summary>Types one character as the window's text input would.</summary>
    public static void Type(char c) => TextInput?.Invoke(c);
}

public class BitTag
{
    public readonly int Value;
    public BitTag(int bit) { Value = 1 << bit; }
    public static implicit operator int(BitTag tag) => tag.Value;
}

public class Collider
{
    public Entity Entity;
    public float Width, Height, OffsetX, OffsetY;
    public Collider(float width, float height, float x = 0, float y = 0) { Width = width; Height = height; OffsetX = x; OffsetY = y; }
    public Rectangle Bounds => new((int)Math.Floor(Entity.X + OffsetX), (int)Math.Floor(Entity.Y + OffsetY), (int)Width, (int)Height);
}

public class Entity
{
    public Scene Scene;
    public Vector2 Position;
    public bool Active = true, Visible = true, Collidable = true;
    public int Tag, Depth;
    private Collider collider;

    public float X { get => Position.X; set => Position.X = value; }
    public float Y { get => Position.Y; set => Position.Y = value; }
    public Collider Collider { get => collider; set { collider = value; if (value != null) value.Entity = this; } }

    public virtual void Added(Scene scene) => Scene = scene;
    public virtual void Removed(Scene scene) => Scene = null;
    public virtual void Update() { }
    public virtual void Render() { }
    public bool TagCheck(int tag) => (Tag & tag) != 0;
    public T SceneAs<T>() where T : Scene => Scene as T;
    public void RemoveSelf() => Scene?.Remove(this);

    public bool CollideCheck(Entity other) => Collidable && other.Collidable && Collider != null && other.Collider != null
        && Collider.Bounds.Intersects(other.Collider.Bounds);
}

public class EntityList : IEnumerable<Entity>
{
    private readonly Scene scene;
    private readonly List<Entity> entities = new(), toAdd = new(), toRemove = new();
    public EntityList(Scene scene) { this.scene = scene; }

    public void Add(Entity e) { if (!toAdd.Contains(e) && !entities.Contains(e)) toAdd.Add(e); toRemove.Remove(e); }
    public void Remove(Entity e) { if (toAdd.Remove(e)) return; if (entities.Contains(e) && !toRemove.Contains(e)) toRemove.Add(e); }
    public bool Pending(Func<Entity, bool> match) => toAdd.Any(match);

    /// <summary>Entities added or removed during a frame join or leave the list here, between frames.</summary>
    public void UpdateLists()
    {
        while (toRemove.Count > 0 || toAdd.Count > 0)
        {
            foreach (var e in toRemove.ToList()) { toRemove.Remove(e); entities.Remove(e); e.Removed(scene); }
            foreach (var e in toAdd.ToList()) { toAdd.Remove(e); entities.Add(e); e.Added(scene); }
        }
    }

    public List<T> FindAll<T>() where T : Entity => entities.OfType<T>().ToList();
    public IEnumerator<Entity> GetEnumerator() => entities.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Tracker
{
    private readonly Scene scene;
    public Tracker(Scene scene) { this.scene = scene; }
    public T GetEntity<T>() where T : Entity => scene.Entities.FirstOrDefault(e => e is T) as T;
}

public class Scene
{
    public readonly EntityList Entities;
    public readonly Tracker Tracker;
    public float TimeActive, RawTimeActive;

    public Scene() { Entities = new EntityList(this); Tracker = new Tracker(this); }

    public virtual void Begin() { }
    public virtual void End() { }
    public void Add(Entity e) => Entities.Add(e);
    public void Remove(Entity e) => Entities.Remove(e);

    public virtual void Update()
    {
        Entities.UpdateLists();
        UpdateEntities(0);
    }

    /// <summary>Updates the active entities, with a tag only those that carry it; what joins meanwhile updates from the next frame.</summary>
    protected void UpdateEntities(int onlyTag)
    {
        foreach (var e in Entities.ToList())
            if (e.Scene == this && e.Active && (onlyTag == 0 || e.TagCheck(onlyTag)))
                e.Update();
        Entities.UpdateLists();
        TimeActive += Engine.DeltaTime;
        RawTimeActive += Engine.RawDeltaTime;
    }

    public virtual void Render() => On.Monocle.Scene.Chain_Render(s => s.RenderScreen())(this);

    private void RenderScreen()
    {
        Engine.Instance.GraphicsDevice.Clear(Color.Black);
        Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
        RenderEntities(_ => true);
        Draw.SpriteBatch.End();
    }

    /// <summary>Visible entities, deeper ones first.</summary>
    protected void RenderEntities(Func<Entity, bool> which)
    {
        foreach (var e in Entities.Where(e => e.Visible && which(e)).OrderByDescending(e => e.Depth).ToList())
            e.Render();
    }
}

/// <summary>Runs an IEnumerator over frames: null waits a frame, a float waits that many seconds, an IEnumerator runs inside.</summary>
public class Coroutine
{
    private readonly Stack<IEnumerator> stack = new();
    private float wait;
    public bool Finished => stack.Count == 0;
    public Coroutine(IEnumerator routine) { stack.Push(routine); }

    public void Update()
    {
        if (wait > 0f) { wait -= Engine.DeltaTime; return; }
        while (stack.Count > 0)
        {
            var top = stack.Peek();
            if (!top.MoveNext()) { stack.Pop(); continue; }
            if (top.Current is IEnumerator inner) { stack.Push(inner); continue; }
            if (top.Current is float f) wait = f;
            return;
        }
    }
}

public class Camera
{
    public Vector2 Position;
    public float X { get => Position.X; set => Position.X = value; }
    public float Y { get => Position.Y; set => Position.Y = value; }
    /// <summary>
    /// Only the floored position is applied. Monocle's Camera matrix also applies its origin, zoom
    /// and angle.
    /// </summary>
    public Matrix Matrix => Matrix.CreateTranslation(-(float)Math.Floor(X), -(float)Math.Floor(Y), 0f);
}

public static class Calc
{
    public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
    public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
    public static float Approach(float val, float target, float maxMove) => val > target ? Math.Max(val - maxMove, target) : Math.Min(val + maxMove, target);
    public static Vector2 Floor(Vector2 v) => new((float)Math.Floor(v.X), (float)Math.Floor(v.Y));
}

public static class Ease
{
    public static float CubeIn(float t) => t * t * t;
    public static float CubeOut(float t) => 1f - CubeIn(1f - t);
    public static float CubeInOut(float t) => t < 0.5f ? CubeIn(t * 2f) / 2f : 1f - CubeIn((1f - t) * 2f) / 2f;
    public static float SineOut(float t) => (float)Math.Sin(t * Math.PI / 2);
    public static float SineInOut(float t) => (float)(1 - Math.Cos(t * Math.PI)) / 2f;
    public static float BackOut(float t) { float u = t - 1f; return 1f + 2.70158f * u * u * u + 1.70158f * u * u; }
}

public static class Draw
{
    public static SpriteBatch SpriteBatch { get; private set; }
    public static Texture2D Pixel { get; private set; }

    public static void Initialize(GraphicsDevice device)
    {
        SpriteBatch = new SpriteBatch(device);
        Pixel = new Texture2D(device, 1, 1);
        Pixel.SetData(new[] { Color.White });
    }

    public static void Rect(float x, float y, float width, float height, Color color)
        => SpriteBatch.Draw(Pixel, new Vector2(x, y), null, color, 0f, Vector2.Zero, new Vector2(width, height), SpriteEffects.None, 0f);
}

public class MTexture
{
    public readonly Texture2D Texture;
    public MTexture(Texture2D texture) { Texture = texture; }
    public int Width => Texture.Width;
    public int Height => Texture.Height;

    public void DrawJustified(Vector2 position, Vector2 justify, Color color, float scale)
        => Draw.SpriteBatch.Draw(Texture, position, null, color, 0f, new Vector2(Width * justify.X, Height * justify.Y), scale, SpriteEffects.None, 0f);

    public void DrawCentered(Vector2 position, Color color, float scale) => DrawJustified(position, new Vector2(0.5f), color, scale);
}

/// <summary>PNG files under Graphics/Atlases/&lt;name&gt;/ in each content folder; a missing path gives a blank placeholder.</summary>
public class Atlas
{
    public static readonly List<string> Roots = new();
    private readonly string name;
    private readonly Dictionary<string, MTexture> cache = new();
    public Atlas(string name) { this.name = name; }

    public MTexture this[string path]
    {
        get
        {
            if (cache.TryGetValue(path, out var tex)) return tex;
            var device = Engine.Instance.GraphicsDevice;
            var file = Roots.Select(r => Path.Combine(r, "Graphics", "Atlases", name, path + ".png")).FirstOrDefault(File.Exists);
            Texture2D t;
            if (file != null) t = Texture2D.FromFile(device, file);
            else { t = new Texture2D(device, 64, 64); t.SetData(new Color[64 * 64]); }
            return cache[path] = new MTexture(t);
        }
    }
}

public class VirtualButton
{
    internal static readonly List<VirtualButton> All = new();
    public readonly Keys[] Keys;
    private bool consumed;
    public VirtualButton(params Keys[] keys) { Keys = keys; All.Add(this); }

    public bool Check => Keys.Any(k => Input.Now.IsKeyDown(k));
    public bool Pressed => !consumed && Keys.Any(k => Input.Now.IsKeyDown(k) && !Input.Last.IsKeyDown(k));
    public void ConsumePress() => consumed = true;
    internal void NewFrame() => consumed = false;
}

public static class Input
{
    /// <summary>Where the keys are read; the window's keyboard unless a script or test drives the game.</summary>
    public static Func<KeyboardState> Source = Keyboard.GetState;
    internal static KeyboardState Now, Last;

    public static readonly VirtualButton MenuLeft = new(Keys.Left), MenuRight = new(Keys.Right), MenuUp = new(Keys.Up), MenuDown = new(Keys.Down),
        MenuConfirm = new(Keys.Enter, Keys.C), MenuCancel = new(Keys.Escape, Keys.X), ESC = new(Keys.Escape), Pause = new(Keys.Escape),
        Enter = new(Keys.Enter), Back = new(Keys.Back);

    public static void Update()
    {
        Last = Now;
        Now = Source();
        foreach (var b in VirtualButton.All) b.NewFrame();
    }

    public static Vector2 Aim => new((MenuRight.Check ? 1 : 0) - (MenuLeft.Check ? 1 : 0), (MenuDown.Check ? 1 : 0) - (MenuUp.Check ? 1 : 0));

    public static MTexture GuiButton(VirtualButton button) => Celeste.GFX.Gui["controls/keyboard/" + button.Keys[0].ToString().ToLowerInvariant()];
}
