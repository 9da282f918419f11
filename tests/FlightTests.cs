/*
 * Plays whole flights through the Game host and checks what the player would get. Each test starts
 * a game and runs frames with held keys, clicks, slider values or typed text. It then reads
 * Game.Core's camera key, lens and look, the flight camera's field of view or the post effect.
 * Hotkeys are RightAlt plus C, Home, End, PageUp or PageDown, and lens names step in the Library's
 * order: None, Wide 24mm, Tele, Fisheye.
 */
using HullcamVDS;
using RealCam;
using UnityEngine;
using Xunit;

public class FlightTests
{
    [Fact]
    public void Flight_start_puts_the_effect_on_the_flight_camera_and_fades_it_in_while_not_neutral()
    {
        using var game = new Game();
        game.Start();
        game.Frame();
        Assert.True(game.Post != null);
        Assert.Equal(0f, game.Post.Weight);

        game.Frame(KeyCode.RightAlt, KeyCode.PageUp);
        // One frame after PageUp picks Wide 24mm, the weight has moved 1/30 up from 0, and 29 more
        // frames bring it to exactly 1, so a fade lasts 30 frames.
        Assert.Equal(1f / 30f, game.Post.Weight, 4);
        game.Frames(29);
        Assert.Equal(1f, game.Post.Weight);

        game.Frame(KeyCode.RightAlt, KeyCode.PageDown);
        // PageDown goes back to the neutral None, so the weight starts down by one step: 1 - 1/30
        // = 29/30.
        Assert.Equal(29f / 30f, game.Post.Weight, 4);
    }

    [Fact]
    public void A_hull_cameras_module_wins_else_the_binding_for_its_part_name_and_the_main_camera_uses_main()
    {
        using var game = new Game();
        // Two parts of one type share a key.
        var plain = game.AddHullCamera("hc_twin", withLens: false);
        var lensed = game.AddHullCamera("hc_twin", withLens: true);
        lensed.part.FindModuleImplementing<ModuleRealCamLens>().Fields["lensName"].SetValue("Tele");
        game.Start();
        // Home moves the main camera's look from Default to Film; that pick is stored under _main
        // and comes back at game.Switch(null).
        game.Frame(KeyCode.RightAlt, KeyCode.Home);

        game.Switch(plain);
        // The plain part has no lens module and no hc_twin binding yet, so it gets None and
        // Default; the PageUp below stores Wide 24mm under that key.
        Assert.Equal(("hc_twin", "None", "Default"), (Game.Core.CameraKey, Game.Core.Lens.Name, Game.Core.Look.Name));
        game.Frame(KeyCode.RightAlt, KeyCode.PageUp);

        game.Switch(lensed);
        // The lensed part's module, set to Tele, wins over the hc_twin binding, while the plain
        // part still gets Wide 24mm from that binding.
        Assert.Equal(("hc_twin", "Tele", "Default"), (Game.Core.CameraKey, Game.Core.Lens.Name, Game.Core.Look.Name));
        game.Switch(plain);
        Assert.Equal(("Wide 24mm", "Default"), (Game.Core.Lens.Name, Game.Core.Look.Name));
        game.Switch(null);
        Assert.Equal(("_main", "None", "Film"), (Game.Core.CameraKey, Game.Core.Lens.Name, Game.Core.Look.Name));
    }

    [Fact]
    public void Hotkeys_need_right_alt_cycle_lens_and_look_past_either_end_and_toggle_the_window()
    {
        using var game = new Game();
        game.Start();
        game.Frame(KeyCode.PageUp);
        Assert.Equal("None", Game.Core.Lens.Name);

        game.Frame(KeyCode.RightAlt, KeyCode.PageDown);
        // PageDown from None wraps to the last lens and PageUp wraps back to None; End steps the
        // look back and Home forward, and both wrap as well.
        Assert.Equal(Library.Lenses[^1].Name, Game.Core.Lens.Name);
        game.Frame(KeyCode.RightAlt, KeyCode.PageUp);
        Assert.Equal("None", Game.Core.Lens.Name);
        game.Frame(KeyCode.RightAlt, KeyCode.End);
        Assert.Equal(Library.Looks[^1].Name, Game.Core.Look.Name);
        game.Frame(KeyCode.RightAlt, KeyCode.Home);
        Assert.Equal("Default", Game.Core.Look.Name);
        game.Frame(KeyCode.RightAlt, KeyCode.Home);
        Assert.True(Library.TryGetBinding("_main", out _, out string look));
        Assert.Equal("Film", look);

        game.Frame(KeyCode.RightAlt, KeyCode.C);
        Assert.Contains("Camera: Main camera   (RightAlt+C toggles)", GUI.labels);
        // A "Custom" lens cycles as if it were the first.
        game.Slide("Vignette", 0.5f);
        game.Frame(KeyCode.RightAlt, KeyCode.PageUp);
        Assert.Equal("Wide 24mm", Game.Core.Lens.Name);
        game.Frame(KeyCode.RightAlt, KeyCode.C);
        Assert.Empty(GUI.labels);
    }

    [Fact]
    public void The_window_picks_type_lens_and_look_and_its_sliders_give_a_live_custom_lens_and_look()
    {
        using var game = new Game();
        game.Start();
        game.Frame(KeyCode.RightAlt, KeyCode.C);

        game.Click("Action Cam");
        Assert.Equal(("Fisheye", "Film"), (Game.Core.Lens.Name, Game.Core.Look.Name));
        game.Click("Tele");
        game.Click("Daylight");
        Assert.Equal(("Tele", "Daylight"), (Game.Core.Lens.Name, Game.Core.Look.Name));

        game.Slide("Vignette", 0.7f);
        // A slider turns Tele into a Custom lens that keeps Tele's 30 fov with the new vignette,
        // and the post effect takes the value at once; Grain does the same to Daylight, keeping
        // its 0.9 exposure.
        Assert.Equal(("Custom", 0.7f, 30f), (Game.Core.Lens.Name, Game.Core.Lens.Vignette, Game.Core.Lens.Fov));
        Assert.Equal(0.7f, game.Post.Vignette);
        game.Slide("Grain", 0.3f);
        Assert.Equal(("Custom", 0.3f, 0.9f), (Game.Core.Look.Name, Game.Core.Look.Grain, Game.Core.Look.Exposure));
        Assert.Equal(0.3f, game.Post.Grain);
    }

    [Fact]
    public void Typing_the_name_holds_the_control_lock_until_another_control_is_clicked()
    {
        using var game = new Game();
        game.Start();
        game.Frame(KeyCode.RightAlt, KeyCode.C);

        game.Type("Orbit Cam");
        game.Frame();
        // Typing gives the name field the focus, and while it has the focus exactly one
        // ALLBUTCAMERAS lock is held; clicking Tele takes the focus away, and the lock goes on the
        // next frame.
        Assert.Equal(ControlTypes.ALLBUTCAMERAS, Assert.Single(InputLockManager.lockStack).Value);
        game.Click("Tele");
        game.Frame();
        Assert.Empty(InputLockManager.lockStack);
    }

    [Fact]
    public void The_lenses_fov_or_one_from_its_focal_length_goes_to_the_flight_camera_and_none_gives_the_main_fov_back()
    {
        using var game = new Game();
        game.Camera.fieldOfView = 55f;
        game.Start();

        game.Frame(KeyCode.RightAlt, KeyCode.PageUp);
        // Wide 24mm gives a fov worked out from its focal length and Tele its own 30; going back
        // through Wide to None restores the 55 the camera had before.
        Assert.Equal(73.74f, game.Camera.fieldOfView, 2);
        game.Frame(KeyCode.RightAlt, KeyCode.PageUp);
        Assert.Equal(30f, game.Camera.fieldOfView);
        game.Frame(KeyCode.RightAlt, KeyCode.PageDown);
        game.Frame(KeyCode.RightAlt, KeyCode.PageDown);
        Assert.Equal(55f, game.Camera.fieldOfView);
    }

    [Fact]
    public void A_lens_with_no_fov_leaves_a_hull_cameras_fov_alone()
    {
        using var game = new Game();
        var cam = game.AddHullCamera("hc_fov", withLens: false);
        game.Start();
        game.Switch(cam);
        game.Frame(KeyCode.RightAlt, KeyCode.PageUp);
        // This is set by hand after the lens change; going back to None leaves it, unlike the main
        // camera, which gets its fov back.
        game.Camera.fieldOfView = 45f;

        game.Frame(KeyCode.RightAlt, KeyCode.PageDown);
        Assert.Equal(45f, game.Camera.fieldOfView);
    }
}
