using UnityEngine;

namespace DeltaruneEmotes
{
    // Runs after the other late updates so the pose corrections land on the final bones.
    [DefaultExecutionOrder(32000)]
    class LatePose : MonoBehaviour
    {
        /// <summary>
        /// Here the pose corrections are applied to the final bones of the frame.
        /// </summary>
        void LateUpdate() => DeltaruneEmotesPlugin.AfterPose();
    }
}
