// Stand-in for Unity's AssetBundle and its load requests: reads the project's plain JSON bundle format.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    // Both requests are complete when returned; `yield return request` resumes on the next frame.
    public sealed class AssetBundleCreateRequest : AsyncOperation
    {
        internal AssetBundleCreateRequest(AssetBundle bundle) { assetBundle = bundle; }
        public AssetBundle assetBundle { get; }
    }

    public sealed class AssetBundleRequest : AsyncOperation
    {
        internal AssetBundleRequest(Object asset) { this.asset = asset; }
        public Object asset { get; }
    }

    public sealed class AssetBundle : Object
    {
        readonly List<Object> assets = new List<Object>();
        readonly HashSet<Mesh> posedMeshes = new HashSet<Mesh>();
        AssetBundle() { }

        // A malformed bundle logs the reason and yields a null assetBundle.
        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream)
        {
            AssetBundle bundle = null;
            try
            {
                JObject data;
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true, 4096, true)) data = JObject.Parse(reader.ReadToEnd());
                bundle = new AssetBundle { name = "bundle" };
                foreach (JObject mesh in data["meshes"] ?? new JArray()) bundle.assets.Add(ReadMesh(mesh));
                foreach (var material in data["materials"] ?? new JArray()) bundle.assets.Add(new Material((string)material));
                foreach (JObject prefab in data["prefabs"] ?? new JArray()) new PrefabBuilder(bundle).Build(prefab);
            }
            catch (Exception e)
            {
                Debug.LogError("AssetBundle: cannot load bundle: " + e.Message);
                if (bundle != null) foreach (var asset in bundle.assets) DestroyImmediate(asset);
                bundle = null;
            }
            return new AssetBundleCreateRequest(bundle);
        }

        public T LoadAsset<T>(string name) where T : Object => (T)assets.FirstOrDefault(a => a is T && a.name == name);
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => new AssetBundleRequest(LoadAsset<T>(name));

        static float[] Floats(JToken token, int stride, string what)
        {
            var values = token == null ? new float[0] : token.Select(t => (float)t).ToArray();
            if (values.Length % stride != 0) throw new FormatException(what + " length is not a multiple of " + stride);
            return values;
        }

        static Mesh ReadMesh(JObject json)
        {
            var mesh = new Mesh { name = (string)json["name"] };
            var v = Floats(json["vertices"], 3, "vertices");
            var count = v.Length / 3;
            mesh.vertices = Enumerable.Range(0, count).Select(i => new Vector3(v[i * 3], v[i * 3 + 1], v[i * 3 + 2])).ToArray();
            var n = Floats(json["normals"], 3, "normals");
            if (n.Length > 0) mesh.normals = Enumerable.Range(0, n.Length / 3).Select(i => new Vector3(n[i * 3], n[i * 3 + 1], n[i * 3 + 2])).ToArray();
            var uv = Floats(json["uv"], 2, "uv");
            if (uv.Length > 0) mesh.SetUVs(0, Enumerable.Range(0, uv.Length / 2).Select(i => new Vector4(uv[i * 2], uv[i * 2 + 1], 0f, 0f)).ToArray());
            var w = Floats(json["boneWeights"], 8, "boneWeights");
            if (w.Length > 0)
                mesh.boneWeights = Enumerable.Range(0, w.Length / 8).Select(i => new BoneWeight
                {
                    boneIndex0 = (int)w[i * 8], weight0 = w[i * 8 + 1], boneIndex1 = (int)w[i * 8 + 2], weight1 = w[i * 8 + 3],
                    boneIndex2 = (int)w[i * 8 + 4], weight2 = w[i * 8 + 5], boneIndex3 = (int)w[i * 8 + 6], weight3 = w[i * 8 + 7]
                }).ToArray();
            var submeshes = (JArray)json["submeshes"] ?? new JArray();
            mesh.subMeshCount = Math.Max(1, submeshes.Count);
            for (var i = 0; i < submeshes.Count; i++) mesh.SetTriangles(submeshes[i].Select(t => (int)t).ToArray(), i, false);
            foreach (JObject shape in json["blendShapes"] ?? new JArray())
            {
                var deltas = new Vector3[count];
                var d = Floats(shape["deltas"], 4, "blend shape deltas");
                // Each group of four numbers in a stub blend shape is (vertex index, dx, dy, dz).
                // Vertices that are not listed keep a zero delta. Each shape gets exactly one
                // frame, with weight 100 when "weight" is absent.
                for (var i = 0; i < d.Length; i += 4) deltas[(int)d[i]] = new Vector3(d[i + 1], d[i + 2], d[i + 3]);
                mesh.AddBlendShapeFrame((string)shape["name"], (float?)shape["weight"] ?? 100f, deltas, null, null);
            }
            mesh.RecalculateBounds();
            return mesh;
        }

        // Builds one prefab: the hierarchy and its components first, then member values and references.
        sealed class PrefabBuilder
        {
            readonly AssetBundle bundle;
            readonly Dictionary<string, GameObject> paths = new Dictionary<string, GameObject>();
            readonly List<(Component Component, JObject Json)> components = new List<(Component, JObject)>();
            public PrefabBuilder(AssetBundle bundle) { this.bundle = bundle; }

            public void Build(JObject node)
            {
                Create(node, null, "");
                foreach (var (component, json) in components)
                    foreach (var property in json.Properties())
                        if (property.Name != "type") Set(component, property.Name, property.Value);
                foreach (var (component, json) in components)
                {
                    if (!(component is SkinnedMeshRenderer renderer) || !renderer.sharedMesh) continue;
                    var mesh = renderer.sharedMesh;
                    if (json["localBounds"] == null) renderer.localBounds = mesh.bounds;
                    // Bind poses come from the first renderer using the mesh, in the prefab's rest pose.
                    if (!bundle.posedMeshes.Add(mesh)) continue;
                    var rendererMatrix = renderer.transform.localToWorldMatrix;
                    // Unity bundles carry each mesh's stored bind poses. Here each pose is derived
                    // as bone.worldToLocalMatrix * renderer.localToWorldMatrix in the prefab's
                    // rest pose, and a missing bone gives the identity matrix.
                    mesh.bindposes = renderer.bones.Select(b => b ? b.worldToLocalMatrix * rendererMatrix : Matrix4x4.identity).ToArray();
                }
            }

            void Create(JObject node, GameObject parent, string path)
            {
                var go = new GameObject((string)node["name"] ?? "GameObject");
                if (parent == null) { go.isAssetRoot = true; bundle.assets.Add(go); }
                else go.transform.SetParent(parent.transform, false);
                // Unity's serialized references point at exact objects. Here an "@path" reference
                // can only reach the first object built at a path, so a later sibling with the
                // same name cannot be referenced.
                if (!paths.ContainsKey(path)) paths.Add(path, go);
                go.layer = (int?)node["layer"] ?? 0;
                var t = go.transform;
                if (node["p"] != null) t.localPosition = (Vector3)Vector(node["p"], typeof(Vector3));
                if (node["r"] != null) t.localRotation = Quaternion.Euler((Vector3)Vector(node["r"], typeof(Vector3)));
                if (node["s"] != null) t.localScale = (Vector3)Vector(node["s"], typeof(Vector3));
                foreach (JObject json in node["components"] ?? new JArray())
                {
                    var typeName = (string)json["type"];
                    var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(x => x != null)
                        ?? throw new FormatException("unknown component type " + typeName);
                    // A "Transform" entry fills in the GameObject's existing Transform instead of
                    // adding one. Its JSON members are set in Build's second pass, after the whole
                    // hierarchy exists.
                    components.Add((type == typeof(Transform) ? t : go.AddComponent(type), json));
                }
                foreach (JObject child in node["children"] ?? new JArray())
                    Create(child, go, (path.Length == 0 ? "" : path + "/") + (string)child["name"]);
                if (!((bool?)node["active"] ?? true)) go.SetActive(false);
            }

            // Sets a public or private instance field, or a settable property, anywhere up the type chain.
            void Set(object target, string member, JToken value)
            {
                if (target is Animator animator && member == "humanBones")
                {
                    animator.humanBones = new Transform[(int)HumanBodyBones.LastBone];
                    foreach (var bone in ((JObject)value).Properties())
                        animator.humanBones[(int)Enum.Parse<HumanBodyBones>(bone.Name)] = (Transform)Convert(bone.Value, typeof(Transform));
                    return;
                }
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (var type = target.GetType(); type != null; type = type.BaseType)
                {
                    var field = type.GetField(member, flags);
                    if (field != null) { field.SetValue(target, Convert(value, field.FieldType)); return; }
                    var property = type.GetProperty(member, flags);
                    if (property != null && property.CanWrite) { property.SetValue(target, Convert(value, property.PropertyType)); return; }
                }
                throw new FormatException(target.GetType().FullName + " has no settable member " + member);
            }

            object Convert(JToken token, Type type)
            {
                if (token.Type == JTokenType.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
                if (token.Type == JTokenType.String && typeof(Object).IsAssignableFrom(type)) return Reference((string)token, type);
                if (type.IsEnum) return token.Type == JTokenType.String ? Enum.Parse(type, (string)token) : Enum.ToObject(type, (int)token);
                if (type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Vector4) || type == typeof(Quaternion) || type == typeof(Color))
                    return Vector(token, type);
                if (type.IsArray)
                {
                    var items = (JArray)token;
                    var array = Array.CreateInstance(type.GetElementType(), items.Count);
                    for (var i = 0; i < items.Count; i++) array.SetValue(Convert(items[i], type.GetElementType()), i);
                    return array;
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (var item in token) list.Add(Convert(item, type.GetGenericArguments()[0]));
                    return list;
                }
                if (token is JObject json)
                {
                    var instance = Activator.CreateInstance(type, true);
                    foreach (var property in json.Properties()) Set(instance, property.Name, property.Value);
                    return instance;
                }
                return token.ToObject(type);
            }

            static object Vector(JToken token, Type type)
            {
                var f = token.Select(t => (float)t).ToArray();
                float At(int i, float fallback) => i < f.Length ? f[i] : fallback;
                if (type == typeof(Vector2)) return new Vector2(At(0, 0), At(1, 0));
                if (type == typeof(Vector3)) return new Vector3(At(0, 0), At(1, 0), At(2, 0));
                if (type == typeof(Vector4)) return new Vector4(At(0, 0), At(1, 0), At(2, 0), At(3, 0));
                if (type == typeof(Quaternion)) return new Quaternion(At(0, 0), At(1, 0), At(2, 0), At(3, 1));
                return new Color(At(0, 0), At(1, 0), At(2, 0), At(3, 1));
            }

            // "@path" (relative to the prefab root), "mesh:Name" or "material:Name".
            Object Reference(string text, Type type)
            {
                Object found = null;
                if (text.StartsWith("@"))
                {
                    if (!paths.TryGetValue(text.Substring(1), out var go)) throw new FormatException("no object at path " + text);
                    found = type.IsAssignableFrom(typeof(GameObject)) ? go : go.GetComponent(type);
                }
                else if (text.StartsWith("mesh:")) found = bundle.assets.OfType<Mesh>().FirstOrDefault(m => m.name == text.Substring(5));
                else if (text.StartsWith("material:")) found = bundle.assets.OfType<Material>().FirstOrDefault(m => m.name == text.Substring(9));
                if (!found || !type.IsInstanceOfType(found)) throw new FormatException("cannot resolve " + text + " as " + type.Name);
                return found;
            }
        }
    }
}
