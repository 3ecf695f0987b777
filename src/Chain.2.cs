/*
 * Holds a three-bone chain and optional aim directions that an emote lists for straightening.
 */
using UnityEngine;

namespace DeltaruneEmotes
{
    internal sealed class Chain
    {
        public HumanBodyBones upper;
        public HumanBodyBones lower;
        public HumanBodyBones end;
        public Vector3? aim;
        public Vector3? aimLower;
    }
}
