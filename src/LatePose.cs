using UnityEngine;

namespace DeltaruneEmotes;

/// <summary>
/// Runs the plugin's after-pose work late in each frame, once animation has run.
/// </summary>
[DefaultExecutionOrder(32000)]
internal class LatePose : MonoBehaviour
{
    /// <summary>
    /// Order 32000 runs this LateUpdate after lower-ordered scripts, so it sees the finished pose.
    /// </summary>
    private void LateUpdate() => DeltaruneEmotesPlugin.AfterPose();
}
