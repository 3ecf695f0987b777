/*
 * Each frame the first local user's body is checked: if its body name has an offset and it appears
 * in the holding list with Aqua or AquaHops, an override raising the ideal camera position is kept
 * on its CameraTargetParams. When the chosen target changes, the old override is eased out and a
 * new one eased in.
 */
using System.Collections.Generic;
using HG.BlendableTypes;
using RoR2;
using UnityEngine;

namespace DeltaruneEmotes
{
    // While the local player holds one of the lifting props, the camera is moved
    // by a per-body offset through a camera params override.
    internal static class CameraLift
    {
        /// <summary>
        /// Blend durations passed when the override is added and removed.
        /// </summary>
        private const float EaseIn = 0.6f, EaseOut = 0.6f;

        // Metres to add to idealLocalCameraPos, per body name.
        internal static Dictionary<string, Vector3> Offsets = new Dictionary<string, Vector3>
        {
            ["ToolbotBody"] = new Vector3(0, 3, -3),
            ["CaptainBody"] = new Vector3(0, 1.2f, -2f),
        };

        /// <summary>
        /// The target currently carrying the override, together with its handle.
        /// </summary>
        private static CameraTargetParams lifted;
        private static CameraTargetParams.CameraParamsOverrideHandle handle;

        public static void Update(List<(BoneMapper m, Props.Prop prop)> holding)
        {
            var cam = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            CameraTargetParams pick = null;
            var lift = Vector3.zero;
            if (cam && Offsets.TryGetValue(BodyCatalog.GetBodyName(cam.bodyIndex), out lift))
                foreach (var (m, prop) in holding)
                    if (m && m.mapperBody == cam && (prop == Props.Aqua || prop == Props.AquaHops))
                    {
                        pick = cam.GetComponent<CameraTargetParams>();
                        break;
                    }

            // When the target is unchanged the call returns early, so the override is added once
            // and held.
            if (pick == lifted) return;
            if (lifted) lifted.RemoveParamsOverride(handle, EaseOut);
            lifted = pick;
            handle = default;
            if (!pick) return;

            // The offset is added to the body's current ideal camera position, or to the basic
            // preset when it has none.
            var cp = pick.cameraParams ? pick.cameraParams.data : CharacterCameraParamsData.basic;
            handle = pick.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest
            {
                cameraParamsData = new CharacterCameraParamsData
                {
                    idealLocalCameraPos = (BlendableVector3)(cp.idealLocalCameraPos.value + lift),
                },
                priority = 0.05f,
            }, EaseIn);
        }
    }
}
