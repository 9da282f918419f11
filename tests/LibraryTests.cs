/*
 * Checks the Library of lenses, looks and camera types: the order and overriding of loaded
 * entries, and bindings in bindings.cfg that keep a camera's pick between games. It also checks
 * that a camera type saved into the User folder reads back unchanged and joins every list and
 * choice field at once. A restart is imitated by clearing Library's private loaded flag and
 * loading the game database again.
 */
using System.Reflection;
using RealCam;
using UnityEngine;
using Xunit;

public class LibraryTests
{
    [Fact]
    public void Lists_the_shipped_entries_after_the_neutral_ones_and_a_later_duplicate_wins()
    {
        using var game = new Game();
        game.Start();

        // The neutral None, Default and Manual come first, followed by the shipped entries in load
        // order.
        Assert.Equal(new[] { "None", "Wide 24mm", "Tele", "Fisheye" }, Library.LensNames().Take(4));
        Assert.Equal(new[] { "Default", "Film", "Daylight" }, Library.LookNames().Take(3));
        Assert.Equal(new[] { "Manual", "Action Cam", "Spotter" }, Library.TypeNames().Take(3));
        // Reserved names from config are dropped, so the built-in neutral entries stay.
        Assert.True(Library.Lenses[0].Neutral);
        Assert.Equal(0f, Library.Lenses[0].Fov);
        Assert.Equal("None", Library.CameraTypes[0].LensName);
        // The later "Tele" of another mod wins in the first one's slot.
        Assert.Equal(0.2f, Library.FindLens("Tele").Vignette);
    }

    [Fact]
    public void A_pick_is_stored_under_the_camera_key_and_applied_again_at_the_next_flight()
    {
        using (var game = new Game())
        {
            var cam = game.AddHullCamera("hc_boundcam", withLens: false);
            game.Start();
            game.Switch(cam);
            // Stored in an earlier game.
            Assert.Equal(("Tele", "Film"), (Game.Core.Lens.Name, Game.Core.Look.Name));

            // PageUp steps Tele to the next lens, Fisheye, and the pick is already in bindings.cfg
            // before this game is disposed; the second game reads it back for the same part name.
            game.Frame(KeyCode.RightAlt, KeyCode.PageUp);
            ConfigNode stored = ConfigNode.Load(Path.Combine(Game.PluginData, "bindings.cfg")).GetNodes("BINDING")
                .Single(n => { string key = null; n.TryGetValue("key", ref key); return key == "hc_boundcam"; });
            string lens = null, look = null;
            stored.TryGetValue("lens", ref lens);
            stored.TryGetValue("look", ref look);
            Assert.Equal(("Fisheye", "Film"), (lens, look));
        }
        using (var game = new Game())
        {
            var cam = game.AddHullCamera("hc_boundcam", withLens: false);
            game.Start();
            game.Switch(cam);
            Assert.Equal(("Fisheye", "Film"), (Game.Core.Lens.Name, Game.Core.Look.Name));
        }
    }

    [Fact]
    public void The_save_button_writes_the_camera_type_and_every_list_has_it_at_once()
    {
        using var game = new Game();
        var cam = game.AddHullCamera("hc_save", withLens: true);
        var module = cam.part.FindModuleImplementing<ModuleRealCamLens>();
        game.Start();
        game.Switch(cam);
        game.Frame(KeyCode.RightAlt, KeyCode.C);
        game.Slide("Distortion", 30f);
        // A "Custom" lens leaves the module's lens as it was and drops the type to Manual.
        Assert.Equal(("Manual", "None"), (module.cameraType, module.lensName));

        game.Type("Dock Cam");
        // The typed name goes into the name field, and the click saves the Custom lens and the
        // current look under that name.
        game.Click("Save camera type");

        Assert.Contains("Saved camera type: Dock Cam", GUI.labels);
        Assert.True(File.Exists(Path.Combine(Game.PluginData, "User", "Dock Cam.cfg")));
        Assert.Contains("Dock Cam", Library.TypeNames());
        Assert.Contains("Dock Cam", Library.LensNames());
        Assert.Contains("Dock Cam", Library.LookNames());
        Assert.Equal(30f, Library.FindLens("Dock Cam").Distortion);
        // The module switches to the new type and its same-named lens, and the flight uses that
        // lens too.
        Assert.Equal(("Dock Cam", "Dock Cam", "Dock Cam"), (module.cameraType, module.lensName, Game.Core.Lens.Name));
        // The flight choice field lists the new type without a reload.
        Assert.Contains("Dock Cam", ((UI_ChooseOption)module.Fields["cameraType"].uiControlFlight).options);

        // The game restarts: Library loads once per process, so it is told to load again.
        typeof(Library).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        GameDatabase.Instance.Load();
        Library.EnsureLoaded();
        // A type read back from its file points at the lens and look saved with it under the same
        // name.
        Assert.Equal(("Dock Cam", "Dock Cam"), (Library.FindType("Dock Cam").LensName, Library.FindType("Dock Cam").LookName));
        Assert.Equal(30f, Library.FindLens("Dock Cam").Distortion);
        Assert.NotNull(Library.FindLook("Dock Cam"));
    }

    [Fact]
    public void A_saved_lens_look_and_type_read_back_as_written()
    {
        using var game = new Game();
        game.Start();
        var lens = new Lens { Fov = 40f, FocalLength = 50f, SensorWidth = 24f, Distortion = -30f, DistortionScale = 1.2f, Vignette = 0.3f, Chromatic = 0.4f };
        var look = Library.FindLook("Default").Copy();
        look.Grain = 0.25f;

        CameraType type = Library.SaveCameraType("Round Trip", lens, look);

        ConfigNode file = ConfigNode.Load(Path.Combine(Game.PluginData, "User", "Round Trip.cfg"));
        // With strict set, Equivalent compares every member, so a field the writer drops or the
        // reader misreads fails here.
        Assert.Equivalent(Library.FindLens("Round Trip"), Lens.FromNode(file.GetNodes("REALCAM_LENS").Single()), strict: true);
        Assert.Equivalent(Library.FindLook("Round Trip"), Look.FromNode(file.GetNodes("REALCAM_LOOK").Single()), strict: true);
        Assert.Equivalent(type, CameraType.FromNode(file.GetNodes("REALCAM_CAMERA").Single()), strict: true);
        Assert.True(Library.FindLook("Round Trip").Neutral);
    }

    [Fact]
    public void Saved_names_are_made_safe_and_unique()
    {
        using var game = new Game();
        game.Start();
        Lens lens = Library.Lenses[0];
        Look look = Library.Looks[0];
        // Saved in an earlier game, so not loaded now.
        Directory.CreateDirectory(Path.Combine(Game.PluginData, "User"));
        File.WriteAllText(Path.Combine(Game.PluginData, "User", "Earlier.cfg"), "");

        // Outer spaces are trimmed and a slash becomes an underscore. Custom is reserved, Tele
        // already names a loaded lens, and Earlier names a file on disk, so each gets " 2" added.
        // A blank name gets a generated Camera name.
        Assert.Equal("a_b", Library.SaveCameraType(" a/b ", lens, look).Name);
        Assert.Equal("Custom 2", Library.SaveCameraType("Custom", lens, look).Name);
        Assert.Equal("Tele 2", Library.SaveCameraType("Tele", lens, look).Name);
        Assert.Equal("Earlier 2", Library.SaveCameraType("Earlier", lens, look).Name);
        Assert.StartsWith("Camera ", Library.SaveCameraType("  ", lens, look).Name);
    }
}
