/*
 * Builds a catalogue of lenses, looks and camera types from game config plus user-saved files,
 * keeps per-key lens/look bindings on disk, and lets a part module choose among them.
 * Library.EnsureLoaded must run before the lists are read; it fills three static lists, each
 * headed by a built-in neutral entry, then loads the bindings. SaveCameraType writes a lens, a
 * look and a type under one unique name to a user file and merges them into the live lists.
 * ModuleRealCamLens feeds the list names into its three choose-option fields and keeps the type
 * field in step with the lens and look fields.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RealCam
{
    public static class Library
    {
        /// <summary>
        /// Guards EnsureLoaded so the lists are built once per session; after that, only
        /// SaveCameraType changes them.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// The lists start empty rather than null, so reading them before EnsureLoaded yields no
        /// entries instead of throwing.
        /// </summary>
        public static IReadOnlyList<Lens> Lenses { get; private set; } = new List<Lens>();
        public static IReadOnlyList<Look> Looks { get; private set; } = new List<Look>();
        public static IReadOnlyList<CameraType> CameraTypes { get; private set; } = new List<CameraType>();

        public static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;

            // Saved camera types are kept in PluginData/User, which the game database skips, so their
            // files are read here, after the game's config.
            var user = System.IO.Directory.Exists(UserDir)
                ? System.IO.Directory.GetFiles(UserDir, "*.cfg").Select(ConfigNode.Load).Where(f => f != null).ToList()
                : new List<ConfigNode>();
            // Game database nodes come first and user-file nodes last, so, because Dedupe keeps
            // the last entry per name, a saved user entry overrides a game entry with the same
            // name.
            ConfigNode[] Nodes(string name) => GameDatabase.Instance.GetConfigNodes(name).Concat(user.SelectMany(f => f.GetNodes(name))).ToArray();

            // The built-in neutral "None" lens goes first and any config entry with that name is
            // filtered out, so it always sits at index 0 and cannot be overridden.
            Lenses = Dedupe(new[] { new Lens { Name = Lens.NoneName, Neutral = true } }
                .Concat(Nodes("REALCAM_LENS").Select(Lens.FromNode)
                                             .Where(l => l.Name != Lens.NoneName)), l => l.Name);
            Looks = Dedupe(new[] { new Look { Name = Look.DefaultName, Neutral = true } }
                .Concat(Nodes("REALCAM_LOOK").Select(Look.FromNode)
                                             .Where(l => l.Name != Look.DefaultName)), l => l.Name);
            // The built-in Manual type pairs the None lens with the Default look, matching the
            // other two built-ins.
            CameraTypes = Dedupe(new[] { new CameraType(CameraType.ManualName, Lens.NoneName, Look.DefaultName) }
                .Concat(Nodes("REALCAM_CAMERA").Select(CameraType.FromNode)
                                               .Where(t => t.Name != CameraType.ManualName)), t => t.Name);

            // Bindings are read only on this first load; afterwards the in-memory dictionary is
            // the source and is written back on each change.
            LoadBindings();
        }

        /// <summary>
        /// GroupBy keeps groups in the order each name first appears, and Last picks its latest
        /// value; for example, [A1, B, A2] becomes [A2, B].
        /// </summary>
        static List<T> Dedupe<T>(IEnumerable<T> items, System.Func<T, string> name)
            => items.GroupBy(name).Select(g => g.Last()).ToList();

        /// <summary>
        /// Appends the item and dedupes: a new name lands at the end, while an existing name keeps
        /// its position but takes the new value.
        /// </summary>
        static List<T> Replace<T>(IEnumerable<T> items, T item, System.Func<T, string> name)
            => Dedupe(items.Concat(new[] { item }), name);

        /// <summary>
        /// Names are unique after Dedupe, so this returns the single match or null when the name is
        /// unknown.
        /// </summary>
        public static Lens FindLens(string name) => Lenses.FirstOrDefault(l => l.Name == name);
        public static Look FindLook(string name) => Looks.FirstOrDefault(l => l.Name == name);
        public static CameraType FindType(string name) => CameraTypes.FirstOrDefault(t => t.Name == name);

        public static string[] LensNames() => Lenses.Select(l => l.Name).ToArray();
        public static string[] LookNames() => Looks.Select(l => l.Name).ToArray();
        public static string[] TypeNames() => CameraTypes.Select(t => t.Name).ToArray();

        /// <summary>
        /// Maps a key string to lens and look names; either name may be null when the file omitted
        /// it.
        /// </summary>
        readonly static Dictionary<string, (string lens, string look)> bindings = new Dictionary<string, (string lens, string look)>();

        /// <summary>
        /// On a miss, both out values are null and the result is false.
        /// </summary>
        public static bool TryGetBinding(string key, out string lens, out string look)
        {
            if (bindings.TryGetValue(key, out var b)) { lens = b.lens; look = b.look; return true; }
            lens = look = null;
            return false;
        }

        /// <summary>
        /// Overwrites any existing binding for the key and rewrites the whole file on every call.
        /// </summary>
        public static void SetBinding(string key, string lens, string look)
        {
            bindings[key] = (lens, look);
            SaveBindings();
        }

        readonly static string PluginDir = System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData", "RealCam", "PluginData");
        readonly static string BindingsFile = System.IO.Path.Combine(PluginDir, "bindings.cfg");
        readonly static string UserDir = System.IO.Path.Combine(PluginDir, "User");

        static void LoadBindings()
        {
            // Cleared first, so a missing or unreadable file leaves no bindings rather than stale
            // ones.
            bindings.Clear();
            if (!System.IO.File.Exists(BindingsFile)) return;
            var file = ConfigNode.Load(BindingsFile);
            if (file == null) return;
            foreach (var n in file.GetNodes("BINDING"))
            {
                string key = null, lens = null, look = null;
                n.TryGetValue("key", ref key); n.TryGetValue("lens", ref lens); n.TryGetValue("look", ref look);
                // Nodes without a key are skipped, and a later node with a repeated key replaces
                // the earlier one.
                if (key != null) bindings[key] = (lens, look);
            }
        }

        static void SaveBindings()
        {
            var file = new ConfigNode();
            foreach (var kv in bindings)
            {
                var n = file.AddNode("BINDING");
                n.AddValue("key", kv.Key);
                n.AddValue("lens", kv.Value.lens);
                n.AddValue("look", kv.Value.look);
            }
            // The directory is created before saving because PluginData may not exist yet on a
            // fresh install.
            System.IO.Directory.CreateDirectory(PluginDir);
            file.Save(BindingsFile);
        }

        /// <summary>Writes lens+look+camera-type into their own config within GameData/RealCam/PluginData/User,
        /// so the new type shows up in every list after the game reloads.</summary>
        public static CameraType SaveCameraType(string rawName, Lens lens, Look look)
        {
            // The returned name clashes with no loaded entry, reserved name or existing user file,
            // so the new lens, look and type can all share it.
            string name = SafeName(rawName);

            // Copies keep the caller's lens and look unchanged; renaming both to the type's name
            // lets the type refer to them by that one name.
            var savedLens = lens.Copy();
            savedLens.Name = name;
            var savedLook = look.Copy();
            savedLook.Name = name;
            var type = new CameraType(name, name, name);

            var file = new ConfigNode();
            file.AddNode(savedLens.ToNode());
            file.AddNode(savedLook.ToNode());
            file.AddNode(type.ToNode());

            System.IO.Directory.CreateDirectory(UserDir);
            // One file per saved type, named after it; EnsureLoaded reads it back from UserDir on
            // the next load.
            file.Save(System.IO.Path.Combine(UserDir, name + ".cfg"));

            // Visible immediately, without waiting for a restart.
            Lenses = Replace(Lenses, savedLens, l => l.Name);
            Looks = Replace(Looks, savedLook, l => l.Name);
            CameraTypes = Replace(CameraTypes, type, t => t.Name);

            return type;
        }

        /// <summary>
        /// "Custom" is reserved because Assign(Lens, Look) treats that name as an unsaved entry and
        /// leaves the field unchanged.
        /// </summary>
        readonly static string[] ReservedNames = { Lens.NoneName, Look.DefaultName, CameraType.ManualName, "Custom" };

        static string SafeName(string raw)
        {
            // Null becomes empty; after trimming, each character invalid in a file name becomes an
            // underscore, so "A/B" gives "A_B".
            string name = new string((raw ?? "").Trim().Select(c => System.Array.IndexOf(System.IO.Path.GetInvalidFileNameChars(), c) < 0 ? c : '_').ToArray());
            // An empty or blank name falls back to a timestamped one.
            if (name.Length == 0) name = "Camera " + System.DateTime.Now.ToString("yyyyMMdd_HHmmss");

            string candidate = name;
            // Suffixes count from 2 on the base name: if "Wide" is taken, try "Wide 2", then "Wide
            // 3", never "Wide 2 3".
            for (int i = 2; IsTaken(candidate); i++) candidate = name + " " + i;
            return candidate;
        }

        /// <summary>
        /// Checks all three lists as well as the disk, since a user file may exist that was not
        /// loaded this session.
        /// </summary>
        static bool IsTaken(string name)
            => ReservedNames.Contains(name) || FindType(name) != null || FindLens(name) != null
               || FindLook(name) != null || System.IO.File.Exists(System.IO.Path.Combine(UserDir, name + ".cfg"));
    }

    public sealed class Lens
    {
        public const string NoneName = "None";

        public string Name = NoneName;
        public bool Neutral;
        /// <summary>
        /// A positive Fov takes priority in EffectiveFov; zero means it is unset and the focal
        /// length is used instead.
        /// </summary>
        public float Fov;
        public float FocalLength;
        /// <summary>
        /// Used only with FocalLength: width 36 and focal length 18 give 2 × atan(36 / 36) = 2 × 45
        /// = 90 degrees; with neither value set, EffectiveFov is 0.
        /// </summary>
        public float SensorWidth = 36f;
        public float Distortion;
        public float DistortionScale = 1f;
        public float Vignette;
        public float Chromatic;

        /// <summary>Field of view in degrees, derived from focal length when that is given.</summary>
        public float EffectiveFov => Fov > 0f
            ? Fov
            : FocalLength > 0f
                ? 2f * Mathf.Atan(SensorWidth / (2f * FocalLength)) * Mathf.Rad2Deg
                : 0f;

        /// <summary>
        /// A shallow copy, which is fully independent here because every field is a value type or a
        /// string.
        /// </summary>
        public Lens Copy() => (Lens)MemberwiseClone();

        /// <summary>
        /// Keys missing from the node keep the field defaults; a node without a name becomes
        /// "None", which EnsureLoaded then filters out.
        /// </summary>
        public static Lens FromNode(ConfigNode n)
        {
            var l = new Lens();
            n.TryGetValue("name", ref l.Name);
            n.TryGetValue("neutral", ref l.Neutral);
            n.TryGetValue("fov", ref l.Fov);
            n.TryGetValue("focalLength", ref l.FocalLength);
            n.TryGetValue("sensorWidth", ref l.SensorWidth);
            n.TryGetValue("distortion", ref l.Distortion);
            n.TryGetValue("distortionScale", ref l.DistortionScale);
            n.TryGetValue("vignette", ref l.Vignette);
            n.TryGetValue("chromatic", ref l.Chromatic);
            return l;
        }

        /// <summary>
        /// Fov is written only when positive, and focal length and sensor width only when focal
        /// length is positive, so FromNode restores the defaults for unset values; neutral is
        /// written only when true.
        /// </summary>
        public ConfigNode ToNode()
        {
            var n = new ConfigNode("REALCAM_LENS");
            n.AddValue("name", Name);
            if (Neutral) n.AddValue("neutral", true);
            if (Fov > 0f) n.AddValue("fov", Fov);
            if (FocalLength > 0f) { n.AddValue("focalLength", FocalLength); n.AddValue("sensorWidth", SensorWidth); }
            n.AddValue("distortion", Distortion);
            n.AddValue("distortionScale", DistortionScale);
            n.AddValue("vignette", Vignette);
            n.AddValue("chromatic", Chromatic);
            return n;
        }
    }

    public sealed class Look
    {
        public const string DefaultName = "Default";

        public string Name = DefaultName;
        public bool Neutral;
        public float AdaptUp = 2f;
        public float AdaptDown = 1f;
        public float MinEv = -2f;
        public float MaxEv = 9f;
        public float Exposure = 1f;
        public float FilterLow = 50f;
        public float FilterHigh = 95f;
        public float Grain;
        public float GrainSize = 1f;

        public Look Copy() => (Look)MemberwiseClone();

        /// <summary>
        /// Missing keys keep the defaults; a nameless node is named "Default" and is dropped by
        /// EnsureLoaded.
        /// </summary>
        public static Look FromNode(ConfigNode n)
        {
            var l = new Look();
            n.TryGetValue("name", ref l.Name);
            n.TryGetValue("neutral", ref l.Neutral);
            n.TryGetValue("adaptUp", ref l.AdaptUp);
            n.TryGetValue("adaptDown", ref l.AdaptDown);
            n.TryGetValue("minEv", ref l.MinEv);
            n.TryGetValue("maxEv", ref l.MaxEv);
            n.TryGetValue("exposure", ref l.Exposure);
            n.TryGetValue("filterLow", ref l.FilterLow);
            n.TryGetValue("filterHigh", ref l.FilterHigh);
            n.TryGetValue("grain", ref l.Grain);
            n.TryGetValue("grainSize", ref l.GrainSize);
            return l;
        }

        public ConfigNode ToNode()
        {
            var n = new ConfigNode("REALCAM_LOOK");
            n.AddValue("name", Name);
            if (Neutral) n.AddValue("neutral", true);
            n.AddValue("adaptUp", AdaptUp);
            n.AddValue("adaptDown", AdaptDown);
            n.AddValue("minEv", MinEv);
            n.AddValue("maxEv", MaxEv);
            n.AddValue("exposure", Exposure);
            n.AddValue("filterLow", FilterLow);
            n.AddValue("filterHigh", FilterHigh);
            n.AddValue("grain", Grain);
            n.AddValue("grainSize", GrainSize);
            return n;
        }
    }

    /// <summary>
    /// Refers to its lens and look only by name; they are resolved through Library.FindLens and
    /// FindLook.
    /// </summary>
    public sealed class CameraType
    {
        public const string ManualName = "Manual";

        public readonly string Name;
        public readonly string LensName;
        public readonly string LookName;

        public CameraType(string name, string lensName, string lookName)
        {
            Name = name;
            LensName = lensName;
            LookName = lookName;
        }

        /// <summary>
        /// Without a name the result is "Manual" and EnsureLoaded drops it; a missing lens or look
        /// falls back to None or Default.
        /// </summary>
        public static CameraType FromNode(ConfigNode n)
        {
            string name = ManualName, lens = Lens.NoneName, look = Look.DefaultName;
            n.TryGetValue("name", ref name);
            n.TryGetValue("lens", ref lens);
            n.TryGetValue("look", ref look);
            return new CameraType(name, lens, look);
        }

        public ConfigNode ToNode()
        {
            var n = new ConfigNode("REALCAM_CAMERA");
            n.AddValue("name", Name);
            n.AddValue("lens", LensName);
            n.AddValue("look", LookName);
            return n;
        }
    }

    public class ModuleRealCamLens : PartModule
    {
        /// <summary>
        /// Persists only names, which are looked up again in Library when they are used.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "RealCam type",
            groupName = "RealCam", groupDisplayName = "RealCam")]
        [UI_ChooseOption(scene = UI_Scene.All)]
        public string cameraType = CameraType.ManualName;

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Lens",
            groupName = "RealCam", groupDisplayName = "RealCam")]
        [UI_ChooseOption(scene = UI_Scene.All)]
        public string lensName = Lens.NoneName;

        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Look",
            groupName = "RealCam", groupDisplayName = "RealCam")]
        [UI_ChooseOption(scene = UI_Scene.All)]
        public string lookName = Look.DefaultName;

        public override void OnStart(StartState state)
        {
            // Loading must come before FillOptions, whose option lists come from the Library
            // lists.
            Library.EnsureLoaded();
            FillOptions();

            Fields[nameof(cameraType)].OnValueModified += _ => OnTypeChosen();
            Fields[nameof(lensName)].OnValueModified += _ => OnLensOrLookChosen();
            Fields[nameof(lookName)].OnValueModified += _ => OnLensOrLookChosen();
        }

        /// <summary>KSPField options are frozen strings, so they are reassigned whenever the option
        /// list changes.</summary>
        void FillOptions()
        {
            SetOptions(nameof(cameraType), Library.TypeNames());
            SetOptions(nameof(lensName), Library.LensNames());
            SetOptions(nameof(lookName), Library.LookNames());
        }

        void SetOptions(string field, string[] names)
        {
            // Each field has separate editor and flight controls, and both get the same names; a
            // control that is not a choose-option is skipped.
            var editor = Fields[field].uiControlEditor as UI_ChooseOption;
            if (editor != null) { editor.options = names; editor.display = names; }

            var flight = Fields[field].uiControlFlight as UI_ChooseOption;
            if (flight != null) { flight.options = names; flight.display = names; }
        }

        void OnTypeChosen()
        {
            var type = Library.FindType(cameraType);
            // An unknown name or Manual leaves the current lens and look as they are.
            if (type == null || type.Name == CameraType.ManualName) return;

            lensName = type.LensName;
            lookName = type.LookName;

            // Refreshes the part window so it shows the lens and look copied from the type.
            MonoUtilities.RefreshPartContextWindow(part);
        }

        /// <summary>Tweaking either half by hand leaves any named type.</summary>
        void OnLensOrLookChosen()
        {
            cameraType = CameraType.ManualName;
            MonoUtilities.RefreshPartContextWindow(part);
        }

        /// <summary>
        /// Refills the options first so that a freshly saved type and its lens and look names are
        /// selectable before the fields are set.
        /// </summary>
        public void Assign(CameraType type)
        {
            FillOptions();
            cameraType = type.Name;
            lensName = type.LensName;
            lookName = type.LookName;
        }

        public void Assign(Lens lens, Look look)
        {
            // A lens or look named "Custom" is not in the lists, so its field keeps its previous
            // name; the type always becomes Manual.
            if (lens.Name != "Custom") lensName = lens.Name;
            if (look.Name != "Custom") lookName = look.Name;
            cameraType = CameraType.ManualName;
        }
    }
}
