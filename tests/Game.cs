// Plays the game's part for the tests, as the example does: a world of one loaded vessel and the flight
// camera, the flight scene, frames with keys and GUI answers, and renders. All tests share one
// temporary game folder with a copy of the shipped GameData/RealCam, set before anything touches
// Library, and run one at a time.
using System.Runtime.CompilerServices;
using HullcamVDS;
using RealCam;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public sealed class Game : IDisposable
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "realcam-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string PluginData = Path.Combine(Root, "GameData", "RealCam", "PluginData");
    public const int GridVertices = 48 * 27 * 4;

    [ModuleInitializer]
    internal static void SetUpGameFolder()
    {
        Directory.CreateDirectory(PluginData);
        foreach (string cfg in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "GameData", "RealCam")))
            File.Copy(cfg, Path.Combine(Root, "GameData", "RealCam", Path.GetFileName(cfg)));
        // Another mod's entries, read after RealCam's: reserved names and a duplicate.
        Directory.CreateDirectory(Path.Combine(Root, "GameData", "Test"));
        File.WriteAllText(Path.Combine(Root, "GameData", "Test", "more.cfg"), """
            REALCAM_LENS
            {
                name = None
                fov = 10
            }
            REALCAM_LENS
            {
                name = Tele
                fov = 30
                vignette = 0.2
            }
            REALCAM_CAMERA
            {
                name = Manual
                lens = Tele
            }
            """);
        // A binding stored in an earlier game.
        File.WriteAllText(Path.Combine(PluginData, "bindings.cfg"), "BINDING\n{\n key = hc_boundcam\n lens = Tele\n look = Film\n}\n");
        KSPUtil.ApplicationRootPath = Root;
        GameDatabase.Instance.Load();
    }

    public readonly Vessel Vessel = NewVessel("Test");
    public readonly Camera Camera = new GameObject("FlightCamera").AddComponent<Camera>();

    /// <summary>The flight camera's scene: left half grey <paramref name="left"/>, right half <paramref name="right"/>.</summary>
    public Game(int width = 64, int height = 36, byte left = 128, byte right = 128)
    {
        Camera.targetTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
        for (int i = 0; i < Camera.targetTexture.pixels.Length; i++)
        {
            byte grey = i % width < width / 2 ? left : right;
            Camera.targetTexture.pixels[i] = new Color32(grey, grey, grey, 255);
        }
        Camera.main = Camera;
        FlightCamera.fetch = new FlightCamera { mainCamera = Camera };
    }

    public static RealCamCore Core => RealCamCore.Instance;
    public RealCamPost Post => Camera.gameObject.GetComponent<RealCamPost>();

    public static Vessel NewVessel(string name)
    {
        var vessel = new GameObject(name).AddComponent<Vessel>();
        vessel.vesselName = name;
        vessel.loaded = true;
        FlightGlobals.VesselsLoaded.Add(vessel);
        return vessel;
    }

    /// <summary>A started hull camera part, with a RealCam lens module where the patch adds one.</summary>
    public MuMechModuleHullCamera AddHullCamera(string partName, bool withLens, Vessel vessel = null)
    {
        var part = new GameObject(partName).AddComponent<Part>();
        part.partInfo = new AvailablePart { name = partName };
        part.vessel = vessel ?? Vessel;
        part.vessel.parts.Add(part);
        var cam = part.AddModule<MuMechModuleHullCamera>();
        if (withLens) part.AddModule<ModuleRealCamLens>();
        foreach (PartModule module in part.Modules) module.OnStart(StartState.Flying);
        return cam;
    }

    public void Start() => AddonLoader.StartFlight();

    public void Frame(params KeyCode[] keys)
    {
        Input.keys.UnionWith(keys);
        MonoBehaviour.RunFrame();
    }

    public void Frames(int count)
    {
        for (int i = 0; i < count; i++) MonoBehaviour.RunFrame();
    }

    /// <summary>Switches the view to a hull camera (null: the main camera), as HullCam VDS does.</summary>
    public void Switch(MuMechModuleHullCamera cam)
    {
        MuMechModuleHullCamera.sCurrentCamera = MuMechModuleHullCamera.sCurrentHandler = cam;
        Frame();
    }

    public void Click(string text)
    {
        GUI.clicks.Add(text);
        Frame();
    }

    public void Slide(string label, float value)
    {
        GUI.sliders[label] = value;
        Frame();
    }

    public void Type(string text)
    {
        GUI.typed = text;
        Frame();
    }

    /// <summary>What the effect drew on the flight camera.</summary>
    public List<(Vector3 position, Vector2 uv, Color color)> Render()
    {
        GL.vertices.Clear();
        Camera.Render();
        return GL.vertices;
    }

    public void Dispose()
    {
        // The main camera starts neutral in the next test.
        if (Core != null) Library.SetBinding("_main", Lens.NoneName, Look.DefaultName);
        AddonLoader.EndFlight();
        FlightGlobals.VesselsLoaded.Clear();
        MuMechModuleHullCamera.sCameras.Clear();
        MuMechModuleHullCamera.sCurrentCamera = MuMechModuleHullCamera.sCurrentHandler = null;
    }
}
