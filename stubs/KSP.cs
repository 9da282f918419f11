// Stand-in for Kerbal Space Program, the game that loads RealCam, which is not on these machines: only
// what RealCam calls, plus the host-side members (marked "Host:") with which the example and the tests
// play the game's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public delegate void Callback();
public delegate void Callback<T>(T arg);

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup { Flight }

    public KSPAddon(Startup startup, bool once) {}
}

/// <summary>Host: the flight scene's start and end for the addons.</summary>
public static class AddonLoader
{
    static readonly List<GameObject> addons = new List<GameObject>();

    /// <summary>Creates every [KSPAddon(Flight)] class of the loaded assemblies on its own GameObject.</summary>
    public static void StartFlight()
    {
        foreach (Type type in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                     .SelectMany(a => a.GetExportedTypes()).Where(t => t.IsDefined(typeof(KSPAddon))))
        {
            var go = new GameObject(type.Name);
            go.AddComponent(type);
            addons.Add(go);
        }
    }

    public static void EndFlight()
    {
        addons.ForEach(UnityEngine.Object.Destroy);
        addons.Clear();
    }
}

public static class KSPUtil
{
    /// <summary>Host: the game folder, set before anything reads it.</summary>
    public static string ApplicationRootPath = "";
}

/// <summary>The game's config text: "key = value", "NAME" then "{ ... }", "//" comments.</summary>
public sealed class ConfigNode
{
    public string name;
    readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    public void AddValue(string name, object value)
        => values.Add(new KeyValuePair<string, string>(name, Convert.ToString(value, CultureInfo.InvariantCulture)));

    public ConfigNode AddNode(string name) => AddNode(new ConfigNode(name));

    public ConfigNode AddNode(ConfigNode node)
    {
        nodes.Add(node);
        return node;
    }

    public ConfigNode[] GetNodes(string name) => nodes.Where(n => n.name == name).ToArray();

    string GetValue(string name) => values.Where(v => v.Key == name).Select(v => v.Value).FirstOrDefault();

    public bool TryGetValue(string name, ref string value)
    {
        string v = GetValue(name);
        if (v == null) return false;
        value = v;
        return true;
    }

    public bool TryGetValue(string name, ref bool value)
    {
        bool b;
        if (!bool.TryParse(GetValue(name), out b)) return false;
        value = b;
        return true;
    }

    public bool TryGetValue(string name, ref float value)
    {
        float f;
        if (!float.TryParse(GetValue(name), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) return false;
        value = f;
        return true;
    }

    /// <summary>A node holding the file's top-level values and nodes.</summary>
    public static ConfigNode Load(string path)
    {
        var root = new ConfigNode();
        var open = new Stack<ConfigNode>();
        ConfigNode node = root;
        string pending = "";
        foreach (string line in File.ReadAllLines(path))
        {
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            foreach (string part in Regex.Split(comment < 0 ? line : line.Substring(0, comment), "([{}])"))
            {
                string t = part.Trim();
                int eq = t.IndexOf('=');
                if (t == "{") { open.Push(node); node = node.AddNode(pending); }
                else if (t == "}") node = open.Pop();
                else if (eq >= 0) node.AddValue(t.Substring(0, eq).Trim(), t.Substring(eq + 1).Trim());
                else if (t.Length > 0) pending = t;
            }
        }
        return root;
    }

    /// <summary>Writes this node's values and nodes as the file's top level.</summary>
    public void Save(string path)
    {
        var text = new StringBuilder();
        Write(text, "");
        File.WriteAllText(path, text.ToString());
    }

    void Write(StringBuilder text, string indent)
    {
        foreach (KeyValuePair<string, string> v in values)
            text.Append(indent).Append(v.Key).Append(" = ").Append(v.Value).Append('\n');
        foreach (ConfigNode n in nodes)
        {
            text.Append(indent).Append(n.name).Append('\n').Append(indent).Append("{\n");
            n.Write(text, indent + "\t");
            text.Append(indent).Append("}\n");
        }
    }
}

public sealed class GameDatabase
{
    public static readonly GameDatabase Instance = new GameDatabase();
    readonly List<ConfigNode> files = new List<ConfigNode>();

    /// <summary>Host: reads every .cfg at any depth under GameData, in path order, but skips PluginData folders as the game does.</summary>
    public void Load()
    {
        files.Clear();
        string gameData = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
        foreach (string path in Directory.GetFiles(gameData, "*.cfg", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            if (!path.Substring(gameData.Length).Split(Path.DirectorySeparatorChar).Contains("PluginData"))
                files.Add(ConfigNode.Load(path));
    }

    /// <summary>The top-level nodes of that name from every file.</summary>
    public ConfigNode[] GetConfigNodes(string name) => files.SelectMany(f => f.GetNodes(name)).ToArray();
}

public class EventData<T>
{
    public delegate void OnEvent(T data);

    readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt) => handlers.Add(evt);
    public void Remove(OnEvent evt) => handlers.Remove(evt);

    /// <summary>Host: calls every handler.</summary>
    public void Fire(T data)
    {
        foreach (OnEvent evt in handlers.ToArray()) evt(data);
    }
}

public static class GameEvents
{
    public static readonly EventData<Vessel> onVesselCreate = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselWasModified = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselPartCountChanged = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselGoOnRails = new EventData<Vessel>();
    public static readonly EventData<Vessel> onVesselWillDestroy = new EventData<Vessel>();
    public static readonly EventData<Part> onPartDeCoupleComplete = new EventData<Part>();
    public static readonly EventData<Part> onPartUndockComplete = new EventData<Part>();
}

public class Vessel : MonoBehaviour
{
    public string vesselName;
    public bool loaded;
    public List<Part> parts = new List<Part>();
    public Callback OnJustAboutToBeDestroyed;
}

public static class FlightGlobals
{
    /// <summary>Host: fill with the loaded vessels.</summary>
    public static readonly List<Vessel> VesselsLoaded = new List<Vessel>();
}

public enum PartStates { IDLE, DEAD }

public sealed class AvailablePart
{
    public string name;
}

public sealed class PartModuleList : List<PartModule> {}

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public AvailablePart partInfo;
    public PartStates State;
    public PartModuleList Modules = new PartModuleList();

    public T FindModuleImplementing<T>() where T : class => Modules.OfType<T>().FirstOrDefault();

    /// <summary>Host: adds a module, as the part's config does in the game.</summary>
    public T AddModule<T>() where T : PartModule
    {
        var module = gameObject.AddComponent<T>();
        module.part = this;
        Modules.Add(module);
        return module;
    }
}

public enum StartState { Flying }

public class PartModule : MonoBehaviour
{
    public Part part;
    public Vessel vessel => part.vessel;
    public readonly BaseFieldList Fields;

    public PartModule() { Fields = new BaseFieldList(this); }

    /// <summary>Host: called when the part starts.</summary>
    public virtual void OnStart(StartState state) {}
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class KSPField : Attribute
{
    public bool isPersistant, guiActive, guiActiveEditor;
    public string guiName, groupName, groupDisplayName;
}

public enum UI_Scene { All = 3 }

[AttributeUsage(AttributeTargets.Field)]
public class UI_Control : Attribute
{
    public UI_Scene scene;
}

public sealed class UI_ChooseOption : UI_Control
{
    public string[] options, display;
}

/// <summary>The module's [KSPField] fields by name.</summary>
public sealed class BaseFieldList : Dictionary<string, BaseField>
{
    public BaseFieldList(object host)
    {
        foreach (FieldInfo field in host.GetType().GetFields().Where(f => f.IsDefined(typeof(KSPField))))
            this[field.Name] = new BaseField(field, host);
    }
}

public sealed class BaseField
{
    readonly FieldInfo field;
    readonly object host;
    public readonly UI_Control uiControlEditor, uiControlFlight;
    public Callback<object> OnValueModified;

    public BaseField(FieldInfo field, object host)
    {
        this.field = field;
        this.host = host;
        // Each scene gets its own control, as in the game.
        uiControlEditor = field.GetCustomAttribute<UI_Control>();
        uiControlFlight = field.GetCustomAttribute<UI_Control>();
    }

    /// <summary>Host: the part action window's pick. Sets the field and raises OnValueModified.</summary>
    public void SetValue(object value)
    {
        field.SetValue(host, value);
        OnValueModified?.Invoke(value);
    }
}

public sealed class FlightCamera
{
    /// <summary>Host: set with the flight camera.</summary>
    public static FlightCamera fetch;
    public Camera mainCamera;

    public void SetFoV(float fov) => mainCamera.fieldOfView = fov;
}

public enum ControlTypes : ulong { ALLBUTCAMERAS }

public static class InputLockManager
{
    /// <summary>The locks held, by id.</summary>
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();

    public static void SetControlLock(ControlTypes locks, string lockID) => lockStack[lockID] = locks;
    public static void RemoveControlLock(string lockID) => lockStack.Remove(lockID);
}

public static class HighLogic
{
    public static readonly GUISkin Skin = new GUISkin();
}

public static class MonoUtilities
{
    /// <summary>The part action window is not drawn here, so there is nothing to refresh.</summary>
    public static void RefreshPartContextWindow(Part part) {}
}

namespace KSP.UI.Screens
{
    public enum ScreenMessageStyle { UPPER_LEFT }

    public static class ScreenMessages
    {
        /// <summary>Writes the message to the console.</summary>
        public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
            => Console.WriteLine(message);
    }
}
