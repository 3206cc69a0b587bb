// Stand-in for the mod loader Everest: what the mod calls of it, plainly. Settings are saved as
// JSON where the loader saves YAML. Not the loader's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SettingIgnoreAttribute : Attribute { }

    public class EverestModuleSettings { }

    public class EverestModuleMetadata
    {
        public string Name;
    }

    public abstract class EverestModule
    {
        public EverestModuleMetadata Metadata = new();
        public EverestModuleSettings _Settings;
        public virtual Type SettingsType => null;
        /// <summary>
        /// Load and Unload have empty bodies here, where Everest declares them abstract, so each
        /// module must give both.
        /// </summary>
        public virtual void Load() { }
        public virtual void Unload() { }

        private string SettingsFile => Path.Combine(Everest.PathGame, "Saves", $"modsettings-{Metadata.Name}.celeste");

        /// <summary>Reads the saved settings, or makes new ones of SettingsType when there are none.</summary>
        public void LoadSettings()
        {
            // Nothing here checks for a module without settings, so a null SettingsType makes this
            // throw, where Everest skips loading settings for such a module.
            _Settings = File.Exists(SettingsFile)
                ? (EverestModuleSettings)JsonSerializer.Deserialize(File.ReadAllText(SettingsFile), SettingsType)
                : (EverestModuleSettings)Activator.CreateInstance(SettingsType);
        }

        public void SaveSettings()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(_Settings, SettingsType, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    public class ModContent
    {
        public EverestModuleMetadata Mod;
    }

    public class ModAsset
    {
        public ModContent Source;
    }

    public static class Everest
    {
        public static string PathGame = Directory.GetCurrentDirectory();

        public static class Content
        {
            internal static readonly Dictionary<string, ModAsset> Map = new();
            /// <summary>
            /// includeDirs is ignored, and only map files added by Content.Load can be found here,
            /// unlike Everest, whose content map holds each mod's assets.
            /// </summary>
            public static bool TryGet(string path, out ModAsset metadata, bool includeDirs = false) => Map.TryGetValue(path, out metadata);
        }

        public static class Events
        {
            public static class MainMenu
            {
                public delegate void CreateButtonsHandler(OuiMainMenu menu, List<MenuButton> buttons);
                public static event CreateButtonsHandler OnCreateButtons;
                internal static void CreateButtons(OuiMainMenu menu, List<MenuButton> buttons) => OnCreateButtons?.Invoke(menu, buttons);
            }

            public static class Level
            {
                public delegate void CreatePauseMenuButtonsHandler(Celeste.Level level, TextMenu menu, bool minimal);
                public static event CreatePauseMenuButtonsHandler OnCreatePauseMenuButtons;
                internal static void CreatePauseMenuButtons(Celeste.Level level, TextMenu menu, bool minimal) => OnCreatePauseMenuButtons?.Invoke(level, menu, minimal);
            }
        }
    }

    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    public static class Logger
    {
        public static void Log(LogLevel level, string tag, string str)
        {
            string line = $"({DateTime.Now:HH:mm:ss}) [{level}] [{tag}] {str}";
            Console.WriteLine(line);
            try { File.AppendAllText(Path.Combine(Everest.PathGame, "log.txt"), line + "\n"); } catch (IOException) { }
        }
    }
}

namespace Celeste.Mod.UI
{
    /// <summary>A one-line text entry: typed characters, Backspace, Enter accepts, Escape goes back unchanged.</summary>
    public class OuiModOptionString : Oui
    {
        private string value = "";
        private Action<string> onValueChange;
        private Action goBack;
        private int maxLength;
        private bool ready;

        public OuiModOptionString() { Tag = Tags.HUD; }

        public OuiModOptionString Init<T>(string value, Action<string> onValueChange, int maxValueLength) where T : Oui
        {
            this.value = value ?? "";
            this.onValueChange = onValueChange;
            maxLength = maxValueLength;
            goBack = () => Overworld.Goto<T>();
            return this;
        }

        private void OnText(char c)
        {
            if (!ready) return;
            if (!char.IsControl(c) && value.Length < maxLength) value += c;
        }

        public override System.Collections.IEnumerator Enter(Oui from)
        {
            Visible = true;
            Engine.TextInput += OnText;
            yield return null;
            ready = true;
        }

        public override System.Collections.IEnumerator Leave(Oui next)
        {
            ready = false;
            Engine.TextInput -= OnText;
            Visible = false;
            yield return null;
        }

        public override void Update()
        {
            base.Update();
            if (!ready || !Selected) return;
            if (Input.Back.Pressed && value.Length > 0) value = value[..^1];
            else if (Input.Enter.Pressed) { ready = false; Audio.Play(SFX.ui_main_button_select); onValueChange?.Invoke(value); goBack(); }
            else if (Input.ESC.Pressed) { ready = false; Audio.Play(SFX.ui_main_button_back); goBack(); }
        }

        public override void Render()
        {
            Draw.Rect(360f, 440f, 1200f, 200f, Color.DarkSlateGray * 0.6f);
            ActiveFont.DrawOutline(value + (Scene.RawTimeActive % 1f < 0.5f ? "_" : " "), new Vector2(960f, 540f), new Vector2(0.5f), new Vector2(1.2f), Color.White, 2f, Color.Black);
        }
    }
}
