// The start: does the game's part (through the stand-ins of stubs/) and no more. Loads the database
// from <game folder>/GameData, builds one loaded vessel with a hull camera, starts the flight scene,
// then runs one frame for each line of standard input and prints what the player would see.
// A line holds key names held and pressed that frame (RightAlt PageUp), or: camera (switch between
// the main and the hull camera), click TEXT, slider LABEL VALUE, type TEXT.
using System.Globalization;
using HullcamVDS;
using RealCam;
using UnityEngine;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
KSPUtil.ApplicationRootPath = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
GameDatabase.Instance.Load();

var vessel = new GameObject("Vessel").AddComponent<Vessel>();
vessel.vesselName = "Example";
vessel.loaded = true;
FlightGlobals.VesselsLoaded.Add(vessel);
Part AddPart(string name)
{
    var part = new GameObject(name).AddComponent<Part>();
    part.partInfo = new AvailablePart { name = name };
    part.vessel = vessel;
    vessel.parts.Add(part);
    return part;
}
AddPart("mk1pod");
Part camPart = AddPart("hc_navcam");
var hullCam = camPart.AddModule<MuMechModuleHullCamera>();
hullCam.cameraName = "NavCam";
camPart.AddModule<ModuleRealCamLens>();
foreach (PartModule module in camPart.Modules) module.OnStart(StartState.Flying);

// The flight camera, with a simple scene in its target texture: sky over ground.
var camera = new GameObject("FlightCamera").AddComponent<Camera>();
camera.targetTexture = new RenderTexture(64, 36, 24, RenderTextureFormat.ARGB32);
for (int i = 0; i < camera.targetTexture.pixels.Length; i++)
    camera.targetTexture.pixels[i] = i < 64 * 18 ? new Color32(90, 80, 60, 255) : new Color32(120, 170, 230, 255);
Camera.main = camera;
FlightCamera.fetch = new FlightCamera { mainCamera = camera };

AddonLoader.StartFlight();
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', 2);
    string rest = words.Length > 1 ? words[1] : "";
    switch (words[0])
    {
        case "camera":
            MuMechModuleHullCamera.sCurrentCamera = MuMechModuleHullCamera.sCurrentCamera == null ? hullCam : null;
            MuMechModuleHullCamera.sCurrentHandler = MuMechModuleHullCamera.sCurrentCamera;
            break;
        case "click": GUI.clicks.Add(rest); break;
        case "slider":
            int space = rest.LastIndexOf(' ');
            GUI.sliders[rest[..space]] = float.Parse(rest[(space + 1)..], CultureInfo.InvariantCulture);
            break;
        case "type": GUI.typed = rest; break;
        default:
            foreach (string key in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                Input.keys.Add(Enum.Parse<KeyCode>(key));
            break;
    }
    MonoBehaviour.RunFrame();
    GL.vertices.Clear();
    camera.Render();

    RealCamCore core = RealCamCore.Instance;
    RealCamPost post = camera.gameObject.GetComponent<RealCamPost>();
    Console.WriteLine($"{core.CameraLabel} | lens {core.Lens.Name} | look {core.Look.Name} | fov {camera.fieldOfView:0.#} | " +
        $"weight {post.Weight:0.##} distortion {post.Distortion:0.#} scale {post.DistortionScale:0.##} " +
        $"chromatic {post.Chromatic:0.##} vignette {post.Vignette:0.##} grain {post.Grain:0.##} " +
        $"auto exposure {post.AutoExposure} | drew {GL.vertices.Count} vertices" +
        (InputLockManager.lockStack.Count > 0 ? " | locks " + string.Join(", ", InputLockManager.lockStack.Keys) : "") +
        (GUI.labels.Count > 0 ? " | window: " + string.Join(" / ", GUI.labels) : ""));
}
AddonLoader.EndFlight();
