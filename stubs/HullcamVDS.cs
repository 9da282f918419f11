// Stand-in for the HullCam VDS camera plug-in, which is not on these machines: its camera part module
// with the members that RealCam reads and repairs.
using System.Collections.Generic;

namespace HullcamVDS
{
    public class MuMechModuleHullCamera : PartModule
    {
        public static List<MuMechModuleHullCamera> sCameras = new List<MuMechModuleHullCamera>();
        /// <summary>The camera the player looks through; null for the main camera.</summary>
        public static MuMechModuleHullCamera sCurrentCamera;
        public static MuMechModuleHullCamera sCurrentHandler;

        public string cameraName = "Hull camera";
        public float cameraFoV = 60f;
        public float cameraFoVMax = 60f;

        /// <summary>Registers the camera and hooks its vessel, to leave the camera when the vessel goes.</summary>
        public override void OnStart(StartState state)
        {
            sCameras.Add(this);
            vessel.OnJustAboutToBeDestroyed += LeaveCamera;
        }

        void LeaveCamera()
        {
            if (sCurrentCamera == this) sCurrentCamera = null;
        }
    }
}
