using RealCam;
using UnityEngine;
using Xunit;

public class EffectTests
{
    static void InBounds(IEnumerable<(Vector3 position, Vector2 uv, Color color)> drawn)
    {
        foreach (var v in drawn)
        {
            Assert.InRange(v.uv.x, -0.002f, 1.002f);
            Assert.InRange(v.uv.y, -0.002f, 1.002f);
        }
    }

    [Fact]
    public void Distortion_keeps_the_edges_on_screen_with_chromatic_vignette_and_grain_drawn()
    {
        using var game = new Game();
        game.Start();
        game.Frame(KeyCode.RightAlt, KeyCode.C);
        game.Click("Action Cam");
        game.Frames(30);

        var drawn = game.Render();

        Assert.Equal(LensMath.RequiredScale(50f), game.Post.DistortionScale);
        Assert.True(game.Post.DistortionScale > 1f);
        var grid = drawn.SkipLast(4).Chunk(Game.GridVertices).ToList();
        Assert.Equal(0, grid.Count % 3);
        InBounds(grid.SelectMany(pass => pass));
        // Red, green and blue copies; the blue one samples nearer the centre at the corner.
        Assert.True(grid[0].All(v => v.color.g == 0f && v.color.b == 0f));
        Assert.True(grid[1].All(v => v.color.r == 0f && v.color.b == 0f));
        Assert.True(grid[2].All(v => v.color.r == 0f && v.color.g == 0f));
        Assert.True(grid[2][0].uv.x > grid[0][0].uv.x);
        // The vignette darkens the corner, not the centre.
        Assert.True(grid[0][0].color.r < 0.05f);
        Assert.True(grid[0].First(v => v.position.x == 0.5f && v.position.y == 13f / 27f).color.r > 0.5f);
        // Film grain over the finished image.
        Assert.All(drawn.TakeLast(4), v => Assert.Equal(0.5f * 0.35f, v.color.a, 4));
    }

    [Fact]
    public void Pincushion_distortion_pulls_the_corners_in_and_like_none_needs_no_zoom()
    {
        Assert.Equal(1f, LensMath.RequiredScale(0f));
        Assert.Equal(1f, LensMath.RequiredScale(-50f));
        using var game = new Game();
        game.Start();
        game.Frame(KeyCode.RightAlt, KeyCode.C);
        game.Slide("Distortion", -50f);
        game.Frames(30);

        var drawn = game.Render();

        Assert.Equal(1f, game.Post.DistortionScale);
        Assert.Equal(Game.GridVertices, drawn.Count);
        InBounds(drawn);
        Assert.True(drawn[0].uv.x > 0.05f);
    }

    [Theory]
    [InlineData(26, 102, 1.125f)]  // the bright half alone lies between the 50th and 95th percentile: 0.9 * 0.5 / 0.4
    [InlineData(0, 0, 4f)]         // the gain stops at its maximum
    [InlineData(255, 255, 0.6f)]   // and at its minimum
    public void Auto_exposure_brings_the_metered_image_towards_mid_grey_within_the_gain_limits(byte left, byte right, float gain)
    {
        using var game = new Game(left: left, right: right);
        game.Start();
        game.Frame(KeyCode.RightAlt, KeyCode.Home);
        game.Frame(KeyCode.RightAlt, KeyCode.Home);
        Assert.Equal(("None", "Daylight"), (Game.Core.Lens.Name, Game.Core.Look.Name));
        game.Frames(30);

        var drawn = game.Render();

        // Each layer draws the whole grid; their tints add up to the gain.
        Assert.Equal(0, drawn.Count % Game.GridVertices);
        Assert.Equal(gain, drawn.Where((v, i) => i % Game.GridVertices == 0).Sum(v => v.color.r), 3);
    }

    [Fact]
    public void A_failure_turns_the_effect_off_and_a_users_pick_turns_it_on_again()
    {
        // A camera that renders into an empty target can't be metered.
        using var game = new Game(width: 0, height: 0);
        var cam = game.AddHullCamera("hc_failure", withLens: false);
        game.Start();
        game.Frame(KeyCode.RightAlt, KeyCode.Home);
        game.Render();
        Assert.False(game.Post.enabled);

        game.Switch(cam);
        Assert.False(game.Post.enabled);
        game.Frame(KeyCode.RightAlt, KeyCode.Home);
        Assert.True(game.Post.enabled);
    }
}
