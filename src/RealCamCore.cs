/*
 * Picks a lens and look for whichever camera is active in flight and feeds them to a RealCamPost
 * component on the flight camera. Each Update keys the active hullcam by its part type, or "_main"
 * with no hullcam. On a change it takes settings from the part's ModuleRealCamLens if present,
 * else from a library binding, and it reapplies when the module's names change elsewhere.
 * SelectLens and SelectLook push values to the post effect and field of view and, when persisting,
 * write them back to the module or the binding. The effect weight fades toward 0 when both are
 * neutral and toward 1 otherwise. RightAlt hotkeys and an IMGUI window let the user cycle presets,
 * tweak sliders and save camera types.
 */
using System.Linq;
using UnityEngine;
using HullcamVDS;

namespace RealCam
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class RealCamCore : MonoBehaviour
    {
        public static RealCamCore Instance { get; private set; }

        public Lens Lens { get; private set; }
        public Look Look { get; private set; }
        public string CameraKey { get; private set; } = MainKey;
        public string CameraLabel
        {
            get { return lastCam != null ? lastCam.cameraName : "Main camera"; }
        }
        public ModuleRealCamLens ActiveModule
        {
            get { return lastModule; }
        }

        const string MainKey = "_main";
        const float FadeSeconds = 0.5f;

        RealCamPost post;
        /// <summary>
        /// Blend factor passed to post.Weight each frame.
        /// </summary>
        float weight;

        string lastKey;
        MuMechModuleHullCamera lastCam;

        ModuleRealCamLens lastModule;
        /// <summary>
        /// Module names last applied or written, compared each frame to spot changes made outside
        /// this class.
        /// </summary>
        string lastModuleLens;
        string lastModuleLook;

        /// <summary>
        /// Main camera FoV at Awake, restored for the main camera when a lens sets no FoV.
        /// </summary>
        float baseFov;

        const int WindowId = 5391181;
        const string LockId = "RealCamTextLock";
        const string NameControl = "rcTypeName";

        bool windowOpen;
        bool textLocked;
        string typeName = "My Camera";
        /// <summary>
        /// The height of 10 is only a start; GUILayout.Window resizes the rect to fit its contents.
        /// </summary>
        Rect windowRect = new Rect(60f, 80f, 330f, 10f);
        string status = "";

        void Awake()
        {
            Instance = this;
            Library.EnsureLoaded();
            // Library must be loaded first; entry 0 of Lenses and Looks is the fallback used
            // throughout this class.
            Lens = Library.Lenses[0];
            Look = Library.Looks[0];
            baseFov = Camera.main != null ? Camera.main.fieldOfView : 60f;
            RealCamPost.ResolveShaders();
            AttachPost();
        }

        void OnDestroy()
        {
            InputLockManager.RemoveControlLock(LockId);
            if (post != null) Destroy(post);
            if (Instance == this) Instance = null;
        }

        void AttachPost()
        {
            Camera cam = FlightCamera.fetch != null
                ? FlightCamera.fetch.mainCamera
                : Camera.main;
            if (cam == null) return;

            // Already attached to this camera, so nothing to do.
            if (post != null && post.gameObject == cam.gameObject) return;
            if (post != null) Destroy(post);

            post = cam.gameObject.GetComponent<RealCamPost>();
            if (post == null) post = cam.gameObject.AddComponent<RealCamPost>();
            ApplyEffects();
        }

        void Update()
        {
            MuMechModuleHullCamera current = MuMechModuleHullCamera.sCurrentCamera;
            // The key is the part type's name, so every part of the same type shares one library
            // binding.
            string key = current != null && current.part != null
                ? current.part.partInfo.name
                : MainKey;

            // Comparing the camera reference too means switching between two parts of the same
            // type still reapplies settings.
            if (key != lastKey || current != lastCam)
            {
                lastKey = key;
                lastCam = current;
                CameraKey = key;

                lastModule = current != null && current.part != null
                    ? current.part.FindModuleImplementing<ModuleRealCamLens>()
                    : null;

                if (lastModule != null) ApplyModule(lastModule);
                else ResolveBinding(key);
            }
            else if (lastModule != null &&
                (lastModule.lensName != lastModuleLens || lastModule.lookName != lastModuleLook))
            {
                ApplyModule(lastModule);
            }

            HandleHotkeys();

            // At 60 fps each frame moves weight by about 0.033, so a full fade takes 30 frames, or
            // 0.5 s.
            float target = (Lens.Neutral && Look.Neutral) ? 0f : 1f;
            weight = Mathf.MoveTowards(weight, target, Time.unscaledDeltaTime / FadeSeconds);

            // The && binds first: reattach when there is no post, or when it is enabled but not
            // active in the hierarchy.
            if (post == null || !post.isActiveAndEnabled && post.enabled)
                AttachPost();
            if (post != null)
                post.Weight = weight;
        }

        void ApplyModule(ModuleRealCamLens module)
        {
            lastModuleLens = module.lensName;
            lastModuleLook = module.lookName;
            // Unknown or missing names fall back to the first lens and look.
            SelectLens(Library.FindLens(module.lensName) ?? Library.Lenses[0], persist: false);
            SelectLook(Library.FindLook(module.lookName) ?? Library.Looks[0], persist: false);
        }

        void ResolveBinding(string key)
        {
            string lens;
            string look;
            Library.TryGetBinding(key, out lens, out look);
            SelectLens(Library.FindLens(lens) ?? Library.Lenses[0], persist: false);
            SelectLook(Library.FindLook(look) ?? Library.Looks[0], persist: false);
        }

        public void SelectLens(Lens lens, bool persist = true)
        {
            // A user choice re-enables a post component that was switched off.
            if (persist) RetryPost();
            Lens = lens;
            ApplyEffects();
            ApplyFov();
            if (persist) Persist();
        }

        public void SelectLook(Look look, bool persist = true)
        {
            if (persist) RetryPost();
            Look = look;
            ApplyEffects();
            if (persist) Persist();
        }

        void RetryPost()
        {
            if (post != null && !post.enabled)
                post.enabled = true;
        }

        /// <summary>
        /// Without a module the choice is stored as the binding for CameraKey. With one, it is
        /// assigned to the module and the cached names are refreshed so the next Update does not
        /// reapply it.
        /// </summary>
        void Persist()
        {
            if (lastModule == null)
            {
                Library.SetBinding(CameraKey, Lens.Name, Look.Name);
                return;
            }

            lastModule.Assign(Lens, Look);
            lastModuleLens = lastModule.lensName;
            lastModuleLook = lastModule.lookName;
        }

        /// <summary>
        /// Selects without persisting, then writes the whole type to the module, or the lens and
        /// look names to the binding.
        /// </summary>
        public void ApplyType(CameraType type)
        {
            SelectLens(Library.FindLens(type.LensName) ?? Library.Lenses[0], persist: false);
            SelectLook(Library.FindLook(type.LookName) ?? Library.Looks[0], persist: false);

            if (lastModule == null)
            {
                Library.SetBinding(CameraKey, Lens.Name, Look.Name);
                return;
            }

            lastModule.Assign(type);
            lastModuleLens = lastModule.lensName;
            lastModuleLook = lastModule.lookName;
        }

        public CameraType SaveCameraType(string name)
        {
            CameraType type = Library.SaveCameraType(name, Lens, Look);
            if (lastModule != null)
            {
                lastModule.Assign(type);
                lastModuleLens = lastModule.lensName;
                lastModuleLook = lastModule.lookName;
            }
            // The saved type's lens and look are looked up again with no fallback to entry 0.
            SelectLens(Library.FindLens(type.LensName), persist: false);
            SelectLook(Library.FindLook(type.LookName), persist: false);
            return type;
        }

        void ApplyFov()
        {
            FlightCamera fc = FlightCamera.fetch;
            if (fc == null) return;

            // A lens with no FoV leaves a hullcam's FoV alone and restores baseFov only for the
            // main camera.
            float want = Lens.EffectiveFov;
            if (want > 0f)
            {
                fc.SetFoV(want);
            }
            else if (lastCam == null)
            {
                fc.SetFoV(baseFov);
            }
        }

        void ApplyEffects()
        {
            if (post == null) return;
            Lens lens = Lens;
            Look look = Look;
            bool lensOn = !lens.Neutral;
            bool lookOn = !look.Neutral;

            post.Distortion     = lensOn ? lens.Distortion : 0f;
            // The scale is raised to at least LensMath's minimum, so a strong distortion never
            // pulls in content from past the image edges.
            post.DistortionScale = lensOn && lens.Distortion != 0f
                ? Mathf.Max(lens.DistortionScale, LensMath.RequiredScale(lens.Distortion))
                : 1f;
            post.Chromatic  = lensOn ? Mathf.Max(lens.Chromatic, 0f) : 0f;
            post.Vignette   = lensOn ? Mathf.Max(lens.Vignette, 0f) : 0f;

            post.Grain      = lookOn ? Mathf.Max(look.Grain, 0f) : 0f;
            post.GrainSize  = look.GrainSize;
            post.AutoExposure = lookOn;
            post.AdaptUp    = look.AdaptUp;
            post.AdaptDown  = look.AdaptDown;
            post.MinEv      = look.MinEv;
            post.MaxEv      = look.MaxEv;
            post.Exposure   = look.Exposure;
            post.FilterLow  = look.FilterLow;
            post.FilterHigh = look.FilterHigh;
        }

        void HandleHotkeys()
        {
            // Every hotkey needs RightAlt held.
            if (!Input.GetKey(KeyCode.RightAlt)) return;

            if (Input.GetKeyDown(KeyCode.C)) windowOpen = !windowOpen;
            if (Input.GetKeyDown(KeyCode.PageUp)) CycleLens(1);
            if (Input.GetKeyDown(KeyCode.PageDown)) CycleLens(-1);
            if (Input.GetKeyDown(KeyCode.Home)) CycleLook(1);
            if (Input.GetKeyDown(KeyCode.End)) CycleLook(-1);
        }

        void CycleLens(int dir)
        {
            var all = Library.Lenses;
            int i = IndexOf(all, l => l.Name == Lens.Name);
            SelectLens(all[Wrap(i + dir, all.Count)], persist: true);
        }

        void CycleLook(int dir)
        {
            var all = Library.Looks;
            int i = IndexOf(all, l => l.Name == Look.Name);
            SelectLook(all[Wrap(i + dir, all.Count)], persist: true);
        }

        /// <summary>
        /// Returns 0 when nothing matches, so cycling from a "Custom" entry lands on index 1 going
        /// forward or on the last entry going back.
        /// </summary>
        static int IndexOf<T>(System.Collections.Generic.IReadOnlyList<T> list, System.Func<T, bool> match)
        {
            for (int i = 0; i < list.Count; i++)
                if (match(list[i])) return i;
            return 0;
        }

        static int Wrap(int i, int n)
        {
            // Handles C#'s negative remainder: Wrap(-1, 5) = ((-1 % 5) + 5) % 5 = 4.
            return ((i % n) + n) % n;
        }

        void OnGUI()
        {
            // Runs even with the window closed, so the control lock is released after closing.
            UpdateTextLock();
            if (!windowOpen) return;

            GUI.skin = HighLogic.Skin;
            windowRect = GUILayout.Window(WindowId, windowRect, DrawWindow,
                "RealCam", GUILayout.Width(330f));
        }

        void UpdateTextLock()
        {
            // The lock is wanted only while the type-name text field has focus, keeping typed keys
            // from reaching flight controls.
            bool want = windowOpen && GUI.GetNameOfFocusedControl() == NameControl;
            if (want == textLocked) return;
            textLocked = want;
            if (want)
                InputLockManager.SetControlLock(ControlTypes.ALLBUTCAMERAS, LockId);
            else
                InputLockManager.RemoveControlLock(LockId);
        }

        void DrawWindow(int id)
        {
            GUILayout.Label("Camera: " + CameraLabel + "   (RightAlt+C toggles)");

            GUILayout.Label("Camera type (lens + look preset)");
            // The first camera type is left out of the grid.
            var types = Library.CameraTypes.Skip(1).ToArray();
            if (types.Length > 0)
            {
                // -1 when no type matches, so nothing is shown selected. The typePick >= 0 guard
                // below ignores that case.
                int typeSel = System.Array.FindIndex(types,
                    t => t.LensName == Lens.Name && t.LookName == Look.Name);
                int typePick = GUILayout.SelectionGrid(typeSel, types.Select(t => t.Name).ToArray(), 2);
                if (typePick != typeSel && typePick >= 0) ApplyType(types[typePick]);
            }

            GUILayout.Label("Lens");
            string[] lensNames = Library.Lenses.Select(l => l.Name).ToArray();
            // A "Custom" lens is not in the list, so the index is -1 and no entry shows as
            // selected.
            int lensSel = System.Array.IndexOf(lensNames, Lens.Name);
            int lensPick = GUILayout.SelectionGrid(lensSel, lensNames, 2);
            if (lensPick != lensSel && lensPick >= 0) SelectLens(Library.Lenses[lensPick], true);

            GUILayout.Label("Look");
            string[] lookNames = Library.Looks.Select(l => l.Name).ToArray();
            int lookSel = System.Array.IndexOf(lookNames, Look.Name);
            int lookPick = GUILayout.SelectionGrid(lookSel, lookNames, 2);
            if (lookPick != lookSel && lookPick >= 0) SelectLook(Library.Looks[lookPick], true);

            GUILayout.Space(6f);
            GUILayout.Label("Tweak lens (applies live)");
            Lens lens = Lens;
            // Sliders edit a copy, and the active lens is replaced only when a slider moved.
            Lens lensEdit = lens.Copy();
            lensEdit.Neutral = false;

            float fov = lens.EffectiveFov > 0f ? lens.EffectiveFov
                : (Camera.main != null ? Camera.main.fieldOfView : 60f);

            // Resetting GUI.changed makes only the sliders below decide whether the lens changed.
            GUI.changed = false;
            lensEdit.Fov = Slider("FOV", fov, 20f, 120f);
            lensEdit.FocalLength = 0f;
            lensEdit.Distortion = Slider("Distortion", lens.Distortion, -100f, 100f);
            lensEdit.DistortionScale = Slider("Min zoom",
                Mathf.Max(1f, lens.DistortionScale), 1f, 2f);
            lensEdit.Vignette = Slider("Vignette", lens.Vignette, 0f, 1f);
            lensEdit.Chromatic = Slider("Chromatic", lens.Chromatic, 0f, 1f);
            if (GUI.changed)
            {
                // A tweaked lens is renamed "Custom" and persisted for the current camera.
                lensEdit.Name = "Custom";
                SelectLens(lensEdit, persist: true);
            }

            GUILayout.Label("Tweak look (applies live)");
            Look look = Look;
            Look lookEdit = look.Copy();
            lookEdit.Neutral = false;

            GUI.changed = false;
            lookEdit.AdaptUp = Slider("Adapt up", look.AdaptUp, 0.1f, 10f);
            lookEdit.AdaptDown = Slider("Adapt down", look.AdaptDown, 0.1f, 10f);
            lookEdit.MinEv = Slider("Min EV", look.MinEv, -9f, 9f);
            lookEdit.MaxEv = Slider("Max EV", look.MaxEv, -9f, 14f);
            lookEdit.Exposure = Slider("Exposure", look.Exposure, 0.1f, 3f);
            lookEdit.Grain = Slider("Grain", look.Grain, 0f, 1f);
            if (GUI.changed)
            {
                lookEdit.Name = "Custom";
                SelectLook(lookEdit, persist: true);
            }

            GUILayout.Space(4f);
            GUILayout.Label("Save as camera type (appears in every camera's menu)");
            GUI.SetNextControlName(NameControl);
            // The name is limited to 40 characters.
            typeName = GUILayout.TextField(typeName, 40);
            if (GUILayout.Button("Save camera type"))
            {
                CameraType saved = SaveCameraType(typeName);
                status = "Saved camera type: " + saved.Name;
            }
            if (status.Length > 0) GUILayout.Label(status);

            GUI.DragWindow();
        }

        static float Slider(string label, float value, float min, float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(80f));
            // The range is widened to include the current value so a value outside it is shown
            // rather than clamped. Distortion 150 gives a range of -100 to 150.
            float v = GUILayout.HorizontalSlider(value, Mathf.Min(min, value), Mathf.Max(max, value));
            GUILayout.Label(v.ToString("0.00"), GUILayout.Width(44f));
            GUILayout.EndHorizontal();
            return v;
        }
    }
}
