// Stand-in for the hook surface that the mod loader generates (On.*): an orig_/hook_ delegate pair
// and a static event for each hooked method. The stand-in's method runs through Chain_X, which
// wraps its own body in every registered hook, the newest outermost.
using System;
using System.Collections;
using Microsoft.Xna.Framework;
using C = Celeste;

namespace On
{
    internal static class HookChain
    {
        internal static TOrig Wrap<TOrig, THook>(THook hooks, TOrig orig, Func<THook, TOrig, TOrig> bind) where THook : Delegate
        {
            if (hooks == null) return orig;
            foreach (THook h in hooks.GetInvocationList()) orig = bind(h, orig);
            return orig;
        }
    }
}

namespace On.Monocle
{
    public static class Scene
    {
        public delegate void orig_Render(global::Monocle.Scene self);
        public delegate void hook_Render(orig_Render orig, global::Monocle.Scene self);
        public static event hook_Render Render;
        internal static orig_Render Chain_Render(orig_Render o) => HookChain.Wrap(Render, o, (h, n) => s => h(n, s));
    }
}

namespace On.Celeste
{
    public static class Overworld
    {
        public delegate void orig_Update(C.Overworld self);
        public delegate void hook_Update(orig_Update orig, C.Overworld self);
        public static event hook_Update Update;
        internal static orig_Update Chain_Update(orig_Update o) => HookChain.Wrap(Update, o, (h, n) => s => h(n, s));
    }

    public static class Level
    {
        public delegate void orig_LoadLevel(C.Level self, C.Player.IntroTypes playerIntro, bool isFromLoader);
        public delegate void hook_LoadLevel(orig_LoadLevel orig, C.Level self, C.Player.IntroTypes playerIntro, bool isFromLoader);
        public static event hook_LoadLevel LoadLevel;
        internal static orig_LoadLevel Chain_LoadLevel(orig_LoadLevel o) => HookChain.Wrap(LoadLevel, o, (h, n) => (s, i, f) => h(n, s, i, f));

        public delegate void orig_Update(C.Level self);
        public delegate void hook_Update(orig_Update orig, C.Level self);
        public static event hook_Update Update;
        internal static orig_Update Chain_Update(orig_Update o) => HookChain.Wrap(Update, o, (h, n) => s => h(n, s));

        public delegate void orig_Render(C.Level self);
        public delegate void hook_Render(orig_Render orig, C.Level self);
        public static event hook_Render Render;
        internal static orig_Render Chain_Render(orig_Render o) => HookChain.Wrap(Render, o, (h, n) => s => h(n, s));

        public delegate void orig_EnforceBounds(C.Level self, C.Player player);
        public delegate void hook_EnforceBounds(orig_EnforceBounds orig, C.Level self, C.Player player);
        public static event hook_EnforceBounds EnforceBounds;
        internal static orig_EnforceBounds Chain_EnforceBounds(orig_EnforceBounds o) => HookChain.Wrap(EnforceBounds, o, (h, n) => (s, p) => h(n, s, p));
    }

    public static class Strawberry
    {
        public delegate IEnumerator orig_CollectRoutine(C.Strawberry self, int collectIndex);
        public delegate IEnumerator hook_CollectRoutine(orig_CollectRoutine orig, C.Strawberry self, int collectIndex);
        public static event hook_CollectRoutine CollectRoutine;
        internal static orig_CollectRoutine Chain_CollectRoutine(orig_CollectRoutine o) => HookChain.Wrap(CollectRoutine, o, (h, n) => (s, i) => h(n, s, i));
    }

    public static class Player
    {
        public delegate C.PlayerDeadBody orig_Die(C.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public delegate C.PlayerDeadBody hook_Die(orig_Die orig, C.Player self, Vector2 direction, bool evenIfInvincible, bool registerDeathInStats);
        public static event hook_Die Die;
        internal static orig_Die Chain_Die(orig_Die o) => HookChain.Wrap(Die, o, (h, n) => (s, d, e, r) => h(n, s, d, e, r));

        public delegate void orig_Update(C.Player self);
        public delegate void hook_Update(orig_Update orig, C.Player self);
        public static event hook_Update Update;
        internal static orig_Update Chain_Update(orig_Update o) => HookChain.Wrap(Update, o, (h, n) => s => h(n, s));
    }

    public static class SaveData
    {
        public delegate void orig_AddStrawberry_AreaKey_EntityID_bool(C.SaveData self, C.AreaKey area, C.EntityID strawberry, bool golden);
        public delegate void hook_AddStrawberry_AreaKey_EntityID_bool(orig_AddStrawberry_AreaKey_EntityID_bool orig, C.SaveData self, C.AreaKey area, C.EntityID strawberry, bool golden);
        public static event hook_AddStrawberry_AreaKey_EntityID_bool AddStrawberry_AreaKey_EntityID_bool;
        internal static orig_AddStrawberry_AreaKey_EntityID_bool Chain_AddStrawberry(orig_AddStrawberry_AreaKey_EntityID_bool o)
            => HookChain.Wrap(AddStrawberry_AreaKey_EntityID_bool, o, (h, n) => (s, a, id, g) => h(n, s, a, id, g));
    }

    public static class UserIO
    {
        public delegate void orig_SaveHandler(bool file, bool settings);
        public delegate void hook_SaveHandler(orig_SaveHandler orig, bool file, bool settings);
        public static event hook_SaveHandler SaveHandler;
        internal static orig_SaveHandler Chain_SaveHandler(orig_SaveHandler o) => HookChain.Wrap(SaveHandler, o, (h, n) => (f, s) => h(n, f, s));
    }

    public static class HeartGemDoor
    {
        public delegate void orig_Added(C.HeartGemDoor self, global::Monocle.Scene scene);
        public delegate void hook_Added(orig_Added orig, C.HeartGemDoor self, global::Monocle.Scene scene);
        public static event hook_Added Added;
        internal static orig_Added Chain_Added(orig_Added o) => HookChain.Wrap(Added, o, (h, n) => (s, sc) => h(n, s, sc));
    }

    public static class LevelExit
    {
        public delegate void orig_ctor(C.LevelExit self, C.LevelExit.Mode mode, C.Session session, C.HiresSnow snow);
        public delegate void hook_ctor(orig_ctor orig, C.LevelExit self, C.LevelExit.Mode mode, C.Session session, C.HiresSnow snow);
        public static event hook_ctor ctor;
        internal static orig_ctor Chain_ctor(orig_ctor o) => HookChain.Wrap(ctor, o, (h, n) => (s, m, se, sn) => h(n, s, m, se, sn));
    }
}
