/*
 * Checks the guard around MuMechModuleHullCamera's shared state. On a vessel event it strips the
 * vessel hooks of cameras that are destroyed or now on another vessel. On a quarter-second timer,
 * or on the frame after a part event, it rebuilds the static camera list and clears a current
 * handler whose vessel is destroyed.
 */
using HullcamVDS;
using Xunit;
using Object = UnityEngine.Object;

public class GuardTests
{
    [Fact]
    public void On_a_vessel_event_it_drops_the_hooks_of_destroyed_or_moved_cameras_and_keeps_other_hooks()
    {
        using var game = new Game();
        var destroyed = game.AddHullCamera("hc_a", withLens: false);
        var moved = game.AddHullCamera("hc_b", withLens: false);
        var kept = game.AddHullCamera("hc_c", withLens: false);
        bool otherHookCalled = false;
        game.Vessel.OnJustAboutToBeDestroyed += () => otherHookCalled = true;
        game.Start();
        game.Frame();

        Object.Destroy(destroyed);
        moved.part.vessel = Game.NewVessel("Debris");
        GameEvents.onVesselWasModified.Fire(game.Vessel);

        var targets = game.Vessel.OnJustAboutToBeDestroyed.GetInvocationList().Select(d => d.Target).ToList();
        // Only the kept camera's hook and the test's own lambda remain, so calling the delegate
        // still reaches the other hook.
        Assert.Equal(2, targets.Count);
        Assert.Same(kept, targets[0]);
        game.Vessel.OnJustAboutToBeDestroyed();
        Assert.True(otherHookCalled);
    }

    [Fact]
    public void Every_quarter_second_it_repairs_the_camera_list_and_clears_a_handler_whose_vessel_is_gone()
    {
        using var game = new Game();
        var lost = game.AddHullCamera("hc_lost", withLens: false);
        lost.cameraFoV = 20f;
        lost.cameraFoVMax = 70f;
        var gone = game.AddHullCamera("hc_gone", withLens: false);
        var elsewhere = Game.NewVessel("Elsewhere");
        MuMechModuleHullCamera.sCurrentHandler = game.AddHullCamera("hc_handler", withLens: false, elsewhere);
        game.Start();
        game.Frame();

        // A part event forces a full pass on the next frame.
        MuMechModuleHullCamera.sCameras.Remove(lost);
        GameEvents.onPartUndockComplete.Fire(lost.part);
        game.Frame();
        Assert.Contains(lost, MuMechModuleHullCamera.sCameras);
        // The forced pass puts the removed camera back and resets its fov from 20 to its maximum
        // of 70.
        Assert.Equal(70f, lost.cameraFoV);

        Object.Destroy(gone.part.gameObject);
        Object.Destroy(elsewhere);
        // At 1/60 s a frame, a quarter second is 15 frames: 13 frames fall short of the next pass,
        // and 16 pass it.
        game.Frames(13);
        Assert.Contains(gone, MuMechModuleHullCamera.sCameras);
        Assert.NotNull(MuMechModuleHullCamera.sCurrentHandler);
        game.Frames(3);
        Assert.DoesNotContain(gone, MuMechModuleHullCamera.sCameras);
        Assert.True(MuMechModuleHullCamera.sCurrentHandler == null);
    }
}
