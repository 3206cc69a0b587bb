using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.TheoGuessr;

/// <summary>
/// Briefly holds the spot so the in-game camera can settle, then requests a frame grab.
/// </summary>
public class PovCapture : Entity {
    private const int SettleFrames = 30; // half a second at 60fps
    private int frames;
    private bool done;

    public PovCapture() {
        // Global plus the frozen, pause and transition tags keep Update running through room
        // changes, freezes and pauses.
        Tag = Tags.Global | Tags.FrozenUpdate | Tags.PauseUpdate | Tags.TransitionUpdate;
    }

    public override void Update() {
        base.Update();

        Level level = SceneAs<Level>();
        // Set every frame so the player can't pause mid-capture.
        level.PauseLock = true;

        // Keep the target berry visible.
        var live = Hunt.FindBerry(level);
        if (live != null) live.Visible = true;

        // Park the player at the target and hide it.
        var player = level.Tracker.GetEntity<Player>();
        if (player != null) {
            // The player is re-parked every frame, since other updates could move it.
            player.Position = Hunt.TargetWorldPos(level);
            player.Speed = Vector2.Zero;
            player.Active = false;
            player.Visible = false;
            player.Collidable = false;
        }

        // Hide fake walls, dash blocks and tentacles.
        foreach (var e in level.Entities.FindAll<FakeWall>()) e.Visible = false;
        foreach (var e in level.Entities.FindAll<DashBlock>()) e.Visible = false;
        foreach (var e in level.Entities.FindAll<ReflectionTentacles>()) e.Visible = false;

        Hunt.AimCamera(level);

        frames++;
        // The grab is requested on exactly frame 30. Completion is checked only on later frames,
        // once Pov has been filled.
        if (frames == SettleFrames) {
            Hunt.GrabRequest = true;
            return;
        }
        if (frames > SettleFrames && Hunt.Pov != null && !done) {
            // The done flag makes Captured fire only once, even though this entity keeps updating.
            done = true;
            Hunt.Captured();
        }
    }
}
