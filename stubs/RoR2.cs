// Stand-in for the game (its RoR2 and HG.BlendableTypes types), which can't be had here: bodies,
// their models and parts, the local user, the body catalog, the console's convars, pausing, and
// one call for the host that spawns a body as the game and CustomEmotesAPI would.
using System.Collections.Generic;
using EmotesAPI;
using HG.BlendableTypes;
using UnityEngine;

namespace HG.BlendableTypes
{
    public struct BlendableVector3
    {
        public Vector3 value;
        public static explicit operator BlendableVector3(Vector3 v) => new BlendableVector3 { value = v };
    }
}

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        static readonly List<string> names = new List<string>();
        /// <summary>
        /// Indices here come from the order in which Spawn first names each body, not from the
        /// game's catalog, so a body can get a different index than it has in the game.
        /// </summary>
        public static string GetBodyName(BodyIndex i) => i >= 0 && (int)i < names.Count ? names[(int)i] : null;

        internal static BodyIndex IndexOf(string name)
        {
            if (!names.Contains(name)) names.Add(name);
            return (BodyIndex)names.IndexOf(name);
        }
    }

    public class LocalUser
    {
        public CharacterBody cachedBody;
    }

    public static class LocalUserManager
    {
        static readonly LocalUser first = new LocalUser();
        /// <summary>
        /// This always returns the same user with a body slot and never null; the game gives null
        /// while there are no local users.
        /// </summary>
        public static LocalUser GetFirstLocalUser() => first;
    }

    public static class PauseManager
    {
        public static bool isPaused;
    }

    public struct LayerIndex
    {
        public int intVal;
        public int mask => 1 << intVal;
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public bool autoUpdateModelTransform = true;

        // Keeps the model on the body, before the late work that poses it.
        void LateUpdate()
        {
            if (autoUpdateModelTransform && modelTransform) modelTransform.SetPositionAndRotation(transform.position, transform.rotation);
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward = Vector3.forward;
    }

    public struct ButtonState
    {
        public bool down;
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 moveVector;
        public ButtonState jump;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
        }

        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public float corpseFade = 1f;
    }

    public struct CharacterCameraParamsData
    {
        public BlendableVector3 idealLocalCameraPos;
        public static readonly CharacterCameraParamsData basic = new CharacterCameraParamsData { idealLocalCameraPos = (BlendableVector3)new Vector3(0, 0, -5) };
    }

    public class CharacterCameraParams : Object
    {
        public CharacterCameraParamsData data;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideHandle
        {
            internal int id;
        }

        public struct CameraParamsOverrideRequest
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
        }

        static int nextId;
        public CharacterCameraParams cameraParams;
        // The overrides in force, for the host to read
        public readonly List<(CameraParamsOverrideHandle handle, CameraParamsOverrideRequest request)> overrides = new List<(CameraParamsOverrideHandle, CameraParamsOverrideRequest)>();

        /// <summary>
        /// transitionDuration is ignored: the override is listed and in force at once, and removal
        /// drops it at once, whereas the game blends camera parameters over that duration.
        /// </summary>
        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration)
        {
            var handle = new CameraParamsOverrideHandle { id = ++nextId };
            overrides.Add((handle, request));
            return handle;
        }

        public void RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration) =>
            overrides.RemoveAll(o => o.handle.id == handle.id);
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance;
        void Awake() => instance = this;
    }

    public class BaseConVar
    {
        string value;
        public BaseConVar(string value) { this.value = value; }
        public string GetString() => value;
        public void SetString(string v) => value = v;
    }

    public class Console : MonoBehaviour
    {
        public static Console instance;
        readonly Dictionary<string, BaseConVar> convars = new Dictionary<string, BaseConVar>
        {
            ["volume_master"] = new BaseConVar("100"),
            ["volume_sfx"] = new BaseConVar("100"),
        };

        void Awake() => instance = this;
        /// <summary>
        /// Only volume_master and volume_sfx exist here, so any other name gives null; the game's
        /// console holds all of its registered convars.
        /// </summary>
        public BaseConVar FindConVar(string name) => convars.TryGetValue(name, out var c) ? c : null;
    }

    public class CharacterBody : MonoBehaviour
    {
        public bool isPlayerControlled;
        public BodyIndex bodyIndex = BodyIndex.None;
        public float radius = 0.5f;
        public ModelLocator modelLocator;
        public CharacterDirection characterDirection;
        public InputBankTest inputBank;
        public Vector3 corePosition => transform.position + Vector3.up;
        public Vector3 footPosition => transform.position;

        // Where a 1.8 m humanoid's bones sit: parent, then offset from it.
        static readonly (HumanBodyBones bone, HumanBodyBones? parent, Vector3 at)[] skeleton =
        {
            (HumanBodyBones.Hips, null, new Vector3(0, 0.95f, 0)),
            (HumanBodyBones.Spine, HumanBodyBones.Hips, new Vector3(0, 0.1f, 0)),
            (HumanBodyBones.Chest, HumanBodyBones.Spine, new Vector3(0, 0.2f, 0)),
            (HumanBodyBones.Neck, HumanBodyBones.Chest, new Vector3(0, 0.25f, 0)),
            (HumanBodyBones.Head, HumanBodyBones.Neck, new Vector3(0, 0.1f, 0)),
            (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, new Vector3(-0.1f, -0.05f, 0)),
            (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, new Vector3(0, -0.42f, 0)),
            (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, new Vector3(0, -0.4f, 0)),
            (HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, new Vector3(0.1f, -0.05f, 0)),
            (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, new Vector3(0, -0.42f, 0)),
            (HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg, new Vector3(0, -0.4f, 0)),
            (HumanBodyBones.LeftUpperArm, HumanBodyBones.Chest, new Vector3(-0.2f, 0.2f, 0)),
            (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, new Vector3(-0.28f, 0, 0)),
            (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, new Vector3(-0.25f, 0, 0)),
            (HumanBodyBones.RightUpperArm, HumanBodyBones.Chest, new Vector3(0.2f, 0.2f, 0)),
            (HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, new Vector3(0.28f, 0, 0)),
            (HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm, new Vector3(0.25f, 0, 0)),
        };

        // A humanoid skeleton under root, keyed by bone.
        internal static Dictionary<HumanBodyBones, Transform> Skeleton(Transform root)
        {
            var bones = new Dictionary<HumanBodyBones, Transform>();
            foreach (var (bone, parent, at) in skeleton)
            {
                var t = new GameObject(bone.ToString()).transform;
                t.SetParent(parent is HumanBodyBones p ? bones[p] : root, false);
                t.localPosition = at;
                bones[bone] = t;
            }
            return bones;
        }

        // The host's call: a body as the game spawns it, with a humanoid model (bones and a
        // skinned renderer) and, as CustomEmotesAPI adds, a BoneMapper tied to its bones.
        public static CharacterBody Spawn(string bodyName, Vector3 at, bool playerControlled = true, bool local = true)
        {
            var go = new GameObject(bodyName);
            go.transform.position = at;
            var body = go.AddComponent<CharacterBody>();
            body.isPlayerControlled = playerControlled;
            body.bodyIndex = BodyCatalog.IndexOf(bodyName);
            body.characterDirection = go.AddComponent<CharacterDirection>();
            body.inputBank = go.AddComponent<InputBankTest>();
            body.modelLocator = go.AddComponent<ModelLocator>();
            go.AddComponent<CameraTargetParams>();

            var model = new GameObject("mdl" + bodyName);
            model.transform.SetParent(go.transform, false);
            body.modelLocator.modelTransform = model.transform;
            var bones = Skeleton(model.transform);

            var skin = new GameObject("Skin").AddComponent<SkinnedMeshRenderer>();
            skin.transform.SetParent(model.transform, false);
            skin.bones = new Transform[bones.Count];
            bones.Values.CopyTo(skin.bones, 0);
            // A column from the feet to the top of the head, 1.8 m, with a ring round the head.
            var verts = new List<Vector3> { new Vector3(0, 1.8f, 0) };
            for (int i = 0; i < 16; i++)
            {
                float a = Mathf.PI * i / 8f;
                verts.Add(new Vector3(Mathf.Cos(a) * 0.2f, 1.7f, Mathf.Sin(a) * 0.2f));
                verts.Add(new Vector3(Mathf.Cos(a) * 0.25f, 0f, Mathf.Sin(a) * 0.25f));
            }
            skin.sharedMesh = new Mesh { name = "Skin" };
            skin.sharedMesh.SetVertices(verts);
            skin.sharedMesh.bindposes = System.Array.ConvertAll(skin.bones, b => b.localToWorldMatrix.inverse * skin.transform.localToWorldMatrix);
            skin.sharedMaterial = new Material(bodyName + "Skin");
            var cm = model.AddComponent<CharacterModel>();
            cm.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = skin } };

            BoneMapper.Rig(body, bones);
            if (local) LocalUserManager.GetFirstLocalUser().cachedBody = body;
            return body;
        }
    }
}
