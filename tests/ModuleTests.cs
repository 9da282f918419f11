/*
 * Checks ModuleRealCamLens's three choice fields: each lists the Library's names in both the
 * editor and flight. A camera type fills in its lens and look, and a lens or look picked by hand
 * switches the type to Manual.
 */
using RealCam;
using Xunit;

public class ModuleTests
{
    [Fact]
    public void Its_choices_list_the_library_and_a_type_sets_lens_and_look_while_a_hand_pick_sets_manual()
    {
        using var game = new Game();
        var module = game.AddHullCamera("hc_module", withLens: true).part.FindModuleImplementing<ModuleRealCamLens>();
        foreach (var (field, names) in new[] { ("cameraType", Library.TypeNames()), ("lensName", Library.LensNames()), ("lookName", Library.LookNames()) })
        {
            Assert.Equal(names, ((UI_ChooseOption)module.Fields[field].uiControlEditor).options);
            Assert.Equal(names, ((UI_ChooseOption)module.Fields[field].uiControlFlight).options);
        }

        module.Fields["cameraType"].SetValue("Action Cam");
        // The Action Cam entry carries the Fisheye lens and the Film look.
        Assert.Equal(("Fisheye", "Film"), (module.lensName, module.lookName));
        module.Fields["lookName"].SetValue("Daylight");
        Assert.Equal(("Manual", "Fisheye", "Daylight"), (module.cameraType, module.lensName, module.lookName));
        // Manual keeps the lens and look.
        module.Fields["cameraType"].SetValue("Manual");
        Assert.Equal(("Fisheye", "Daylight"), (module.lensName, module.lookName));
    }
}
