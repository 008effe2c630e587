// Stand-in for Unity's renderers, materials, property blocks, shaders, textures, lights, Animator, Collider and Physics.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Plain data components: state lives in serialized fields so Instantiate copies it.
    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        [SerializeField] ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        // Host-only: set by the host to mark the renderer as out of every camera's view.
        [NonSerialized] public bool culled;
        // Property block values per material slot; slot -1 is the whole renderer.
        [NonSerialized] Dictionary<int, Dictionary<int, object>> blocks;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// Unity reports isVisible from whether any camera rendered the renderer; this stub works
        /// it out from enabled, the active hierarchy and the host-set culled flag.
        /// </summary>
        public bool isVisible => m_Enabled && gameObject.activeInHierarchy && !culled;
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; else m_Materials = (Material[])m_Materials.Clone(); m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public void GetSharedMaterials(List<Material> list) { list.Clear(); list.AddRange(m_Materials); }

        public void GetPropertyBlock(MaterialPropertyBlock block) => GetPropertyBlock(block, -1);
        public void GetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            block.Clear();
            if (blocks != null && blocks.TryGetValue(materialIndex, out var values))
                foreach (var pair in values) block.values[pair.Key] = pair.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock block) => SetPropertyBlock(block, -1);
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            blocks ??= new Dictionary<int, Dictionary<int, object>>();
            if (block == null || block.isEmpty) blocks.Remove(materialIndex);
            else blocks[materialIndex] = new Dictionary<int, object>(block.values);
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] Mesh m_Mesh;
        [SerializeField] Transform[] m_Bones = new Transform[0];
        [SerializeField] Transform m_RootBone;
        [SerializeField] SkinQuality m_Quality;
        [SerializeField] bool m_UpdateWhenOffscreen;
        [SerializeField] Bounds m_AABB;
        [SerializeField] List<float> m_BlendShapeWeights = new List<float>();

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }
        public SkinQuality quality { get => m_Quality; set => m_Quality = value; }
        public bool updateWhenOffscreen { get => m_UpdateWhenOffscreen; set => m_UpdateWhenOffscreen = value; }
        public Bounds localBounds { get => m_AABB; set => m_AABB = value; }

        int ShapeCount => m_Mesh ? m_Mesh.blendShapeCount : 0;
        // Out-of-range indices read as 0, as in Unity.
        public float GetBlendShapeWeight(int index) => index >= 0 && index < ShapeCount && index < m_BlendShapeWeights.Count ? m_BlendShapeWeights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0 || index >= ShapeCount) return;
            while (m_BlendShapeWeights.Count < ShapeCount) m_BlendShapeWeights.Add(0f);
            m_BlendShapeWeights[index] = value;
        }
    }

    public class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetVector(int id, Vector4 value) => values[id] = value;
        public void SetColor(int id, Color value) => values[id] = value;
        public float GetFloat(int id) => values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public Vector4 GetVector(int id) => values.TryGetValue(id, out var v) ? v is Vector4 x ? x : v is Color c ? c : Vector4.zero : Vector4.zero;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        Shader() { }
        // Stable id per property name for the life of the process.
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out var id)) ids.Add(name, id = ids.Count + 1);
                return id;
            }
        }
    }

    public class Material : Object
    {
        internal Material(string name) { this.name = name; }
        /// <summary>
        /// Copies only name and mainTexture, unlike Unity's copy constructor, which also copies the
        /// shader and every other property.
        /// </summary>
        public Material(Material source) { name = source.name; mainTexture = source.mainTexture; }
        public Texture mainTexture { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public virtual bool isReadable { get; protected set; } = true;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        /// <summary>
        /// The format and mip chain arguments are ignored here, unlike Unity, which applies them to
        /// the texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }
        public void SetPixels(Color[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture");
            // Stored at the format's precision (8 bits per channel for the formats used here).
            for (var i = 0; i < colors.Length; i++) pixels[i] = (Color32)colors[i];
        }
        /// <summary>
        /// Only clears isReadable when asked, unlike Unity, which also uploads the pixels to the
        /// GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public enum LightShadows { None = 0 }

    public class Light : Behaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] float m_Intensity = 1f, m_Range = 10f, m_BounceIntensity = 1f;
        [SerializeField] int m_CullingMask = -1;
        [SerializeField] LightShadows m_Shadows;
        public Color color { get => m_Color; set => m_Color = value; }
        public float intensity { get => m_Intensity; set => m_Intensity = value; }
        public float range { get => m_Range; set => m_Range = value; }
        public float bounceIntensity { get => m_BounceIntensity; set => m_BounceIntensity = value; }
        public int cullingMask { get => m_CullingMask; set => m_CullingMask = value; }
        public LightShadows shadows { get => m_Shadows; set => m_Shadows = value; }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, UpperChest, LastBone
    }

    public class Animator : Behaviour
    {
        // Humanoid bone map indexed by HumanBodyBones; null for a generic rig. The bundle fills it from "humanBones".
        [SerializeField] internal Transform[] humanBones;
        public bool isHuman => humanBones != null;
        public Transform GetBoneTransform(HumanBodyBones bone)
        {
            var i = (int)bone;
            return humanBones != null && i >= 0 && i < humanBones.Length ? humanBones[i] : null;
        }
    }
}
