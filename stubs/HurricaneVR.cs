// Stand-in for HurricaneVR's grabbables and hand grabbers. What a hand holds is set by whoever
// plays the game's part.
using UnityEngine;

namespace Il2CppHurricaneVR.Framework.Core
{
    public class HVRGrabbable : MonoBehaviour
    {
        public bool Stationary;
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Grabbers
{
    public class HVRHandGrabber : MonoBehaviour
    {
        public HVRGrabbable GrabbedTarget;

        public bool IsGrabbing => GrabbedTarget != null;
    }
}
