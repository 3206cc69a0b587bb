// Stand-in for the game's menus and media: dialog, text (FontStashSharp with DejaVu), atlases,
// the overworld and its screens, the main menu, TextMenu, wipes and a silent audio device.
// Not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FontStashSharp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste;

public static class Tags
{
    public static readonly BitTag HUD = new(0), Global = new(1), FrozenUpdate = new(2), PauseUpdate = new(3), TransitionUpdate = new(4);
}

public static class Dialog
{
    private static readonly Dictionary<string, string> lines = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>KEY=text lines; '#' starts a comment line.</summary>
    public static void Load(string file)
    {
        if (!File.Exists(file)) return;
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line.StartsWith('#') || eq <= 0) continue;
            // Each entry keeps only the text on its own line, where the game's dialog files let an
            // entry's text go on over the lines after it.
            lines[line[..eq].Trim()] = line[(eq + 1)..].Trim();
        }
    }

    public static bool Has(string key) => lines.ContainsKey(key);
    /// <summary>
    /// The text comes back as written, with any command tags in it, where the game's Dialog.Clean
    /// strips those tags.
    /// </summary>
    public static string Clean(string key) => lines.TryGetValue(key, out var s) ? s : "[" + key + "]";
}

public static class ActiveFont
{
    private const int Size = 56;
    private static SpriteFontBase font;

    private static SpriteFontBase Font
    {
        get
        {
            if (font != null) return font;
            var system = new FontSystem();
            system.AddFont(File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"));
            return font = system.GetFont(Size);
        }
    }

    /// <summary>
    /// The height is always the font size, whatever the number of lines, unlike the game's
    /// ActiveFont, whose measure grows with each line of text.
    /// </summary>
    public static Vector2 Measure(string text) => string.IsNullOrEmpty(text) ? Vector2.Zero : new Vector2(Font.MeasureString(text).X, Size);

    public static void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color)
    {
        if (string.IsNullOrEmpty(text)) return;
        var at = position - justify * Measure(text) * scale;
        Monocle.Draw.SpriteBatch.DrawString(Font, text, at, color, scale: scale);
    }

    public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor)
    {
        foreach (var d in new[] { new Vector2(-1, 0), new Vector2(1, 0), new Vector2(0, -1), new Vector2(0, 1) })
            Draw(text, position + d * stroke, justify, scale, strokeColor);
        Draw(text, position, justify, scale, color);
    }
}

public static class GFX
{
    public static readonly Atlas Game = new("Gameplay"), Gui = new("Gui");
}

/// <summary>Audio is a device: the stand-in plays nothing.</summary>
public static class Audio
{
    /// <summary>
    /// Returns nothing here, where the game's Audio.Play returns the event instance it starts.
    /// </summary>
    public static void Play(string path) { }
    public static void SetMusic(string path) { }
    public static void SetAmbience(string path) { }
}

public static class SFX
{
    public const string ui_main_button_select = "event:/ui/main/button_select", ui_main_button_invalid = "event:/ui/main/button_invalid",
        ui_main_button_back = "event:/ui/main/button_back", ui_main_whoosh_large_out = "event:/ui/main/whoosh_large_out",
        ui_main_rollover_up = "event:/ui/main/rollover_up", ui_main_rollover_down = "event:/ui/main/rollover_down";
}

public class ScreenWipe : Entity
{
    private const float Duration = 0.5f;
    public readonly bool WipeIn;
    public float Percent;
    private readonly Action onComplete;
    private bool done;

    public ScreenWipe(Scene scene, bool wipeIn, Action onComplete = null)
    {
        WipeIn = wipeIn;
        this.onComplete = onComplete;
        Tag = Tags.HUD | Tags.Global | Tags.FrozenUpdate | Tags.PauseUpdate | Tags.TransitionUpdate;
        Depth = int.MinValue;
        if (scene is Level level) level.Wipe = this;
        scene.Add(this);
    }

    public override void Update()
    {
        if (done) return;
        Percent = Math.Min(1f, Percent + Engine.RawDeltaTime / Duration);
        if (Percent < 1f) return;
        // A wipe that uncovers the screen goes away; one that covers it stays until the scene changes.
        done = true;
        if (WipeIn) Cancel();
        onComplete?.Invoke();
    }

    public void Cancel()
    {
        done = true;
        if (Scene is Level level && level.Wipe == this) level.Wipe = null;
        RemoveSelf();
    }

    public override void Render() => Draw.Rect(-10f, -10f, 1940f, 1100f, Color.Black * (WipeIn ? 1f - Percent : Percent));
}

public class FadeWipe : ScreenWipe
{
    public FadeWipe(Scene scene, bool wipeIn, Action onComplete = null) : base(scene, wipeIn, onComplete) { }
}

public class OverworldLoader : Scene
{
    private readonly Overworld.StartMode mode;
    public OverworldLoader(Overworld.StartMode startMode) { mode = startMode; }
    /// <summary>
    /// Switches to the overworld on its first update, where the game's loader first loads the
    /// overworld's content over several frames.
    /// </summary>
    public override void Update() { Engine.Scene = new Overworld(mode); base.Update(); }
}

public class Overworld : Scene
{
    public enum StartMode { Titlescreen, MainMenu }
    public readonly List<Oui> UIs = new();
    public Oui Current, Next;
    private Coroutine transition;

    public Overworld(StartMode mode)
    {
        // Only the main menu and the text entry are made, where the game's overworld makes every
        // screen it has.
        foreach (var ui in new Oui[] { new OuiMainMenu(), new Mod.UI.OuiModOptionString() })
        {
            ui.Visible = false;
            Add(ui); UIs.Add(ui);
        }
        Goto<OuiMainMenu>();
    }

    public T GetUI<T>() where T : Oui => UIs.FirstOrDefault(u => u.GetType() == typeof(T)) as T;

    /// <summary>Leaves the current screen, then enters the new one, over frames.</summary>
    public T Goto<T>() where T : Oui
    {
        var next = GetUI<T>();
        transition = new Coroutine(Route(next));
        return next;
    }

    private IEnumerator Route(Oui next)
    {
        var last = Current;
        Next = next;
        if (last != null) yield return last.Leave(next);
        Current = next;
        yield return next.Enter(last);
        Next = null;
    }

    public override void Update() => On.Celeste.Overworld.Chain_Update(o => o.UpdateScreens())(this);

    private void UpdateScreens()
    {
        transition?.Update();
        base.Update();
    }
}

public abstract class Oui : Entity
{
    public Overworld Overworld => Scene as Overworld;
    public bool Selected => Overworld != null && Overworld.Current == this && Overworld.Next == null;
    public abstract IEnumerator Enter(Oui from);
    public abstract IEnumerator Leave(Oui next);
}

public class MenuButton : Entity
{
    public readonly Oui Oui;
    public string Label = "";
    public MTexture Icon;
    protected Action OnConfirm;
    public MenuButton(Oui oui) { Oui = oui; }
    public void Confirm() { Audio.Play(SFX.ui_main_button_select); OnConfirm?.Invoke(); }
}

public class MainMenuSmallButton : MenuButton
{
    public MainMenuSmallButton(string labelName, string iconName, Oui oui, Vector2 targetPosition, Vector2 tweenFrom, Action onConfirm) : base(oui)
    {
        Label = Dialog.Clean(labelName);
        Icon = GFX.Gui[iconName];
        OnConfirm = onConfirm;
    }
}

public class OuiMainMenu : Oui
{
    private readonly List<MenuButton> buttons = new();
    private int selection;

    public OuiMainMenu() { Tag = Tags.HUD; }

    public override IEnumerator Enter(Oui from)
    {
        buttons.Clear();
        // Only the exit button is made before the event runs, where the game's main menu also
        // makes its climb, options and credits buttons.
        buttons.Add(new MainMenuSmallButton("menu_exit", "menu/exit", this, Vector2.Zero, Vector2.Zero, () => Engine.Instance.Exit()));
        Mod.Everest.Events.MainMenu.CreateButtons(this, buttons);
        selection = Math.Min(selection, buttons.Count - 1);
        Visible = true;
        yield return 0.2f;
    }

    public override IEnumerator Leave(Oui next)
    {
        yield return 0.2f;
        Visible = false;
    }

    public override void Update()
    {
        base.Update();
        if (!Selected || buttons.Count == 0) return;
        if (Input.MenuUp.Pressed && selection > 0) { selection--; Audio.Play(SFX.ui_main_rollover_up); }
        else if (Input.MenuDown.Pressed && selection < buttons.Count - 1) { selection++; Audio.Play(SFX.ui_main_rollover_down); }
        else if (Input.MenuConfirm.Pressed) { Input.MenuConfirm.ConsumePress(); buttons[selection].Confirm(); }
    }

    public override void Render()
    {
        for (int i = 0; i < buttons.Count; i++)
        {
            var at = new Vector2(200f, 420f + i * 90f);
            bool on = i == selection;
            buttons[i].Icon?.DrawJustified(at, new Vector2(0f, 0.5f), Color.White, 64f / Math.Max(1, buttons[i].Icon.Height));
            ActiveFont.DrawOutline(buttons[i].Label, at + new Vector2(90f, 0f), new Vector2(0f, 0.5f), Vector2.One, on ? Color.Gold : Color.White, 2f, Color.Black);
        }
    }
}

public class TextMenu : Entity
{
    public List<Item> Items = new();
    public int Selection = -1;
    public bool Focused = true, AutoScroll = true;
    public Action OnCancel, OnESC, OnPause;
    private const float Width = 1100f, Line = 64f;

    public TextMenu()
    {
        Tag = Tags.HUD | Tags.PauseUpdate | Tags.FrozenUpdate;
        Position = new Vector2(960f, 540f);
        Depth = -100;
    }

    public Item Current => Selection >= 0 && Selection < Items.Count ? Items[Selection] : null;

    public TextMenu Add(Item item)
    {
        Items.Add(item);
        if (Current == null && item.Hoverable) Selection = Items.Count - 1;
        return this;
    }

    public void Remove(Item item)
    {
        int at = Items.IndexOf(item);
        Items.Remove(item);
        if (at >= 0 && Selection >= at && Selection > 0) Selection--;
    }

    public int IndexOf(Item item) => Items.IndexOf(item);

    private void Move(int dir)
    {
        for (int i = Selection + dir; i >= 0 && i < Items.Count; i += dir)
            if (Items[i].Hoverable) { Selection = i; Audio.Play(dir < 0 ? SFX.ui_main_rollover_up : SFX.ui_main_rollover_down); return; }
    }

    public override void Update()
    {
        base.Update();
        if (!Focused) return;
        if (Current is { Hoverable: false }) { int was = Selection; Move(1); if (Selection == was) Move(-1); }
        if (Input.MenuDown.Pressed) Move(1);
        else if (Input.MenuUp.Pressed) Move(-1);
        else if (Input.MenuLeft.Pressed) Current?.LeftPressed();
        else if (Input.MenuRight.Pressed) Current?.RightPressed();
        else if (Input.MenuConfirm.Pressed) { Input.MenuConfirm.ConsumePress(); if (Current is { Hoverable: true }) Current.ConfirmPressed(); }
        else if (Input.ESC.Pressed && OnESC != null) { Input.ESC.ConsumePress(); Input.MenuCancel.ConsumePress(); OnESC(); }
        else if (Input.Pause.Pressed && OnPause != null) { Input.Pause.ConsumePress(); Input.MenuCancel.ConsumePress(); OnPause(); }
        else if (Input.MenuCancel.Pressed) { Input.MenuCancel.ConsumePress(); Input.ESC.ConsumePress(); OnCancel?.Invoke(); }
    }

    public override void Render()
    {
        var shown = Items.Where(i => i.Visible).ToList();
        float total = shown.Sum(i => i.Height * Line);
        float y = Y - total / 2f;
        if (AutoScroll && total > 1000f && Current != null)
        {
            float before = shown.TakeWhile(i => i != Current).Sum(i => i.Height * Line);
            y = Calc.Clamp(540f - before, 1040f - total, 40f);
        }
        foreach (var item in shown)
        {
            float h = item.Height * Line;
            item.Render(new Vector2(X - Width / 2f, y + h / 2f), Width, Focused && item == Current);
            y += h;
        }
    }

    public abstract class Item
    {
        public bool Selectable, Visible = true, Disabled;
        public bool Hoverable => Selectable && Visible && !Disabled;
        public virtual float Height => 1f;
        public virtual void LeftPressed() { }
        public virtual void RightPressed() { }
        public virtual void ConfirmPressed() { }
        public abstract void Render(Vector2 left, float width, bool highlighted);
        protected Color Tint(bool highlighted) => Disabled ? Color.DarkSlateGray : highlighted ? Color.Gold : Color.White;
    }

    public class Header : Item
    {
        public string Title;
        public Header(string title) { Title = title; }
        public override float Height => 1.6f;
        public override void Render(Vector2 left, float width, bool highlighted)
            => ActiveFont.DrawOutline(Title, left + new Vector2(width / 2f, 0f), new Vector2(0.5f), new Vector2(1.4f), Color.White, 2f, Color.Black);
    }

    public class SubHeader : Item
    {
        public string Title;
        private readonly bool topPadding;
        public SubHeader(string title, bool topPadding = true) { Title = title; this.topPadding = topPadding; }
        public override float Height => topPadding ? 1.1f : 0.8f;
        public override void Render(Vector2 left, float width, bool highlighted)
            => ActiveFont.DrawOutline(Title, left + new Vector2(0f, topPadding ? 10f : 0f), new Vector2(0f, 0.5f), new Vector2(0.6f), Color.Gray, 2f, Color.Black);
    }

    public class Button : Item
    {
        public string Label;
        public Action OnPressed;
        public Button(string label) { Label = label; Selectable = true; }
        public Button Pressed(Action action) { OnPressed = action; return this; }
        public override void ConfirmPressed() { Audio.Play(SFX.ui_main_button_select); OnPressed?.Invoke(); }
        public override void Render(Vector2 left, float width, bool highlighted)
            => ActiveFont.DrawOutline(Label, left, new Vector2(0f, 0.5f), Vector2.One, Tint(highlighted), 2f, Color.Black);
    }

    public class Option<T> : Item
    {
        public string Label;
        public readonly List<Tuple<string, T>> Values = new();
        public int Index;
        public Action<T> OnValueChange;
        public Option(string label) { Label = label; Selectable = true; }

        public Option<T> Add(string label, T value, bool selected = false)
        {
            Values.Add(Tuple.Create(label, value));
            if (selected) Index = Values.Count - 1;
            return this;
        }

        public Option<T> Change(Action<T> action) { OnValueChange = action; return this; }

        public override void LeftPressed() => Step(-1);
        public override void RightPressed() => Step(1);

        private void Step(int dir)
        {
            if (Index + dir < 0 || Index + dir >= Values.Count) return;
            Index += dir;
            Audio.Play(SFX.ui_main_rollover_up);
            OnValueChange?.Invoke(Values[Index].Item2);
        }

        public override void Render(Vector2 left, float width, bool highlighted)
        {
            ActiveFont.DrawOutline(Label, left, new Vector2(0f, 0.5f), Vector2.One, Tint(highlighted), 2f, Color.Black);
            if (Values.Count == 0) return;
            string value = (Index > 0 ? "< " : "  ") + Values[Index].Item1 + (Index < Values.Count - 1 ? " >" : "  ");
            ActiveFont.DrawOutline(value, left + new Vector2(width, 0f), new Vector2(1f, 0.5f), Vector2.One, Tint(highlighted), 2f, Color.Black);
        }
    }

    public class Slider : Option<int>
    {
        public Slider(string label, Func<int, string> values, int min, int max, int value = -1) : base(label)
        {
            for (int i = min; i <= max; i++) Add(values(i), i, i == value);
        }
    }

    public class OnOff : Option<bool>
    {
        public OnOff(string label, bool on) : base(label)
        {
            Add(Dialog.Clean("options_off"), false, !on);
            Add(Dialog.Clean("options_on"), true, on);
        }
    }
}
