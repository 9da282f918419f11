/*
 * Keeps the hullcam camera state consistent as vessels are created, split, docked, packed and
 * destroyed during flight. Start subscribes to vessel and part game events and OnDestroy removes
 * the same handlers. A vessel event prunes that vessel's stale hooks at once, and every event
 * resets nextCheck so the next Update runs a full pass. Otherwise Update runs at most every 0.25 s
 * of unscaled time: it prunes hooks on each loaded vessel, then repairs the shared static camera
 * list and current handler. A pass that throws is logged as a warning and tried again after the
 * interval.
 */
using System.Collections.Generic;
using UnityEngine;
using HullcamVDS;

namespace RealCam
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class HullcamGuard : MonoBehaviour
    {
        const float CheckInterval = 0.25f;

        /// <summary>
        /// Unscaled time before which Update skips its pass; zero forces a pass on the next frame.
        /// </summary>
        float nextCheck;

        void Start()
        {
            GameEvents.onVesselCreate.Add(OnVesselEvent);
            GameEvents.onVesselWasModified.Add(OnVesselEvent);
            GameEvents.onVesselPartCountChanged.Add(OnVesselEvent);
            GameEvents.onVesselGoOnRails.Add(OnVesselEvent);
            GameEvents.onVesselWillDestroy.Add(OnVesselEvent);
            GameEvents.onPartDeCoupleComplete.Add(OnPartEvent);
            GameEvents.onPartUndockComplete.Add(OnPartEvent);
        }

        void OnDestroy()
        {
            GameEvents.onVesselCreate.Remove(OnVesselEvent);
            GameEvents.onVesselWasModified.Remove(OnVesselEvent);
            GameEvents.onVesselPartCountChanged.Remove(OnVesselEvent);
            GameEvents.onVesselGoOnRails.Remove(OnVesselEvent);
            GameEvents.onVesselWillDestroy.Remove(OnVesselEvent);
            GameEvents.onPartDeCoupleComplete.Remove(OnPartEvent);
            GameEvents.onPartUndockComplete.Remove(OnPartEvent);
        }

        void OnVesselEvent(Vessel v)
        {
            if (v != null)
                PruneStaleHooks(v);
            nextCheck = 0f;
        }

        void OnPartEvent(Part p)
        {
            nextCheck = 0f;
        }

        void Update()
        {
            // Unscaled time keeps the check running while the game is paused or time-warped.
            if (Time.unscaledTime < nextCheck)
                return;
            // Set before the try, so a pass that throws waits a full interval instead of retrying
            // every frame.
            nextCheck = Time.unscaledTime + CheckInterval;

            try
            {
                List<Vessel> loaded = FlightGlobals.VesselsLoaded;
                for (int i = 0; i < loaded.Count; i++)
                    PruneStaleHooks(loaded[i]);

                RepairCameraList();
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[RealCam] Hullcam guard: " + ex.Message);
            }
        }

        // Remove hullcam destroy hooks whose camera object has since been freed.
        static void PruneStaleHooks(Vessel vessel)
        {
            // Rebuilds the invocation list, keeping every handler except those whose target is a
            // hull camera that has been destroyed or now belongs to another vessel.
            Callback cb = vessel.OnJustAboutToBeDestroyed;
            if (cb == null)
                return;

            Callback kept = null;
            int dropped = 0;
            foreach (System.Delegate d in cb.GetInvocationList())
            {
                MuMechModuleHullCamera cam = d.Target as MuMechModuleHullCamera;
                // ReferenceEquals catches targets that are not hull cameras, which are kept. The
                // Unity == null test is true for a destroyed component that is still referenced.
                if (!ReferenceEquals(cam, null) && (cam == null || cam.vessel != vessel))
                {
                    dropped++;
                    continue;
                }
                // Combine with a null first argument returns d alone, so the first kept handler
                // starts the new list.
                kept = (Callback)System.Delegate.Combine(kept, d);
            }

            // With nothing dropped, the original delegate is left untouched.
            if (dropped == 0)
                return;

            // If every handler was dropped, the empty NoOp is stored so the field is never left
            // null.
            vessel.OnJustAboutToBeDestroyed = kept ?? (Callback)NoOp;
            Debug.Log("[RealCam] Hullcam guard: removed " + dropped
                + " stale camera hook(s) from " + vessel.vesselName);
        }

        static void NoOp() {}

        // Drop cameras whose part or vessel is gone, and re-register cameras
        // of loaded vessels that are missing from sCameras.
        static void RepairCameraList()
        {
            List<MuMechModuleHullCamera> cams = MuMechModuleHullCamera.sCameras;
            // Unity null checks here also remove cameras whose component, part or vessel was
            // destroyed but not yet dropped from the list.
            int removed = cams.RemoveAll(c => c == null || c.part == null || c.vessel == null);

            int restored = 0;
            List<Vessel> loaded = FlightGlobals.VesselsLoaded;
            for (int v = 0; v < loaded.Count; v++)
            {
                Vessel vessel = loaded[v];
                List<Part> parts = vessel.parts;
                for (int p = 0; p < parts.Count; p++)
                {
                    Part part = parts[p];
                    // Dead parts are skipped so their cameras are not re-registered.
                    if (part == null || part.State == PartStates.DEAD)
                        continue;

                    PartModuleList mods = part.Modules;
                    for (int m = 0; m < mods.Count; m++)
                    {
                        MuMechModuleHullCamera cam = mods[m] as MuMechModuleHullCamera;
                        // Contains is a linear search, so the cost grows with cameras times
                        // modules on loaded vessels.
                        if (!ReferenceEquals(cam, null) && !cams.Contains(cam))
                        {
                            // Restored cameras have their FoV reset to their maximum.
                            cam.cameraFoV = cam.cameraFoVMax;
                            cams.Add(cam);
                            restored++;
                        }
                    }
                }
            }

            MuMechModuleHullCamera handler = MuMechModuleHullCamera.sCurrentHandler;
            // Clears the handler when its vessel is gone or no longer loaded.
            if (handler != null && (handler.vessel == null || !handler.vessel.loaded))
                MuMechModuleHullCamera.sCurrentHandler = null;

            if (restored > 0 || removed > 0)
                Debug.Log("[RealCam] Hullcam guard: camera list fixed (+" + restored
                    + " / -" + removed + ", now " + cams.Count + ")");
        }
    }
}
