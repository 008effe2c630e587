/*
 * Builds arm-only copies of a humanoid model's skinned meshes for the first-person view. ArmBones
 * collects every transform under the shoulders, upper arms and hands. Get keeps only the triangles
 * whose vertices are weighted wholly to those bones, compacts the vertices and bones, and caches
 * the result for each source mesh, or caches null when nothing is left. Convert gives each
 * renderer the cached mesh with matching bones and materials, hides renderers that have no arm
 * geometry, removes colliders and the listed motion components, and then sets up the view pose.
 * Prime and PrimeIncremental fill the cache ahead of time, and Clear destroys the generated
 * meshes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PromeiaSuit;

public static class PromeiaFirstPersonMesh
{
    /// <summary>
    /// Keyed by the source shared mesh, so renderers that share a mesh share one result; a null
    /// value means that mesh has no arm geometry. Entries last until Clear.
    /// </summary>
    private static readonly Dictionary<Mesh, Entry> Cache = new();

    public static int CachedMeshes => Cache.Count;

    /// <summary>
    /// Returns every descendant of the listed bones, such as fingers and anything attached under
    /// them. Listed bones that are missing are skipped, and the method throws for a non-humanoid
    /// model.
    /// </summary>
    private static HashSet<Transform> ArmBones(GameObject model)
    {
        var animator = model.GetComponentInChildren<Animator>(true);
        if (!animator || !animator.isHuman) throw new InvalidOperationException("Promeia first-person avatar must be humanoid.");
        ReadOnlySpan<HumanBodyBones> required = stackalloc[]
        {
            HumanBodyBones.LeftShoulder, HumanBodyBones.RightShoulder,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm,
            HumanBodyBones.LeftHand, HumanBodyBones.RightHand
        };
        var bones = new HashSet<Transform>();
        foreach (var type in required)
        {
            var root = animator.GetBoneTransform(type);
            if (!root) continue;
            foreach (var bone in root.GetComponentsInChildren<Transform>(true)) bones.Add(bone);
        }
        return bones;
    }

    public static void Prime(GameObject model)
    {
        var arms = ArmBones(model);
        foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true)) Get(renderer, arms);
    }

    /// <summary>
    /// Yields after each renderer so the work spreads over frames; being an iterator, it throws the
    /// humanoid error on the first MoveNext and not when called.
    /// </summary>
    public static System.Collections.IEnumerator PrimeIncremental(GameObject model)
    {
        var arms = ArmBones(model);
        foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Get(renderer, arms);
            yield return null;
        }
    }

    /// <summary>
    /// A vertex passes only if each influence with positive weight is on an arm bone. For example,
    /// 0.7 on the hand and 0.3 on the spine fails, and slots with zero weight are ignored.
    /// </summary>
    private static bool Allowed(BoneWeight weight, bool[] bones)
    {
        return (weight.weight0 <= 0f || bones[weight.boneIndex0])
            && (weight.weight1 <= 0f || bones[weight.boneIndex1])
            && (weight.weight2 <= 0f || bones[weight.boneIndex2])
            && (weight.weight3 <= 0f || bones[weight.boneIndex3]);
    }

    private static Entry Get(SkinnedMeshRenderer renderer, HashSet<Transform> arms)
    {
        var source = renderer.sharedMesh;
        if (!source) return null;
        // A cached null also returns here, so meshes known to have no arms are not scanned again.
        if (Cache.TryGetValue(source, out var cached)) return cached;
        if (!source.isReadable) throw new InvalidOperationException("Promeia first-person source mesh is not readable: " + source.name);

        var sourceBones = renderer.bones;
        var allowedBones = new bool[sourceBones.Length];
        // Null bone slots count as not allowed.
        for (var index = 0; index < allowedBones.Length; index++) allowedBones[index] = sourceBones[index] && arms.Contains(sourceBones[index]);
        var weights = source.boneWeights;
        // A mesh without skin weights returns an empty weight array and is rejected here.
        if (weights.Length != source.vertexCount) throw new InvalidOperationException("Promeia arms require four-weight source skinning.");
        var vertexAllowed = new bool[source.vertexCount];
        for (var vertex = 0; vertex < weights.Length; vertex++) vertexAllowed[vertex] = Allowed(weights[vertex], allowedBones);

        var vertices = new List<int>();
        // Maps old vertex indices to new ones in order of first use across all submeshes. For
        // example, triangles (5,9,2) and (9,7,5) keep vertices [5,9,2,7] and get indices
        // 0,1,2,1,3,0.
        var remap = new Dictionary<int, int>();
        var triangleGroups = new List<int[]>();
        var materialSlots = new List<int>();
        for (var submesh = 0; submesh < source.subMeshCount; submesh++)
        {
            var oldTriangles = source.GetTriangles(submesh);
            var newTriangles = new List<int>();
            for (var index = 0; index < oldTriangles.Length; index += 3)
            {
                if (!(vertexAllowed[oldTriangles[index]] && vertexAllowed[oldTriangles[index + 1]] && vertexAllowed[oldTriangles[index + 2]])) continue;
                for (var corner = 0; corner < 3; corner++)
                {
                    var oldVertex = oldTriangles[index + corner];
                    if (!remap.TryGetValue(oldVertex, out var newVertex))
                    {
                        newVertex = vertices.Count;
                        remap.Add(oldVertex, newVertex);
                        vertices.Add(oldVertex);
                    }
                    newTriangles.Add(newVertex);
                }
            }
            // Empty submeshes are dropped; materialSlots records the original submesh index so
            // Convert can pick the matching material.
            if (newTriangles.Count <= 0) continue;
            materialSlots.Add(submesh);
            triangleGroups.Add(newTriangles.ToArray());
        }
        // With no kept triangles, null is cached, and Convert hides the renderer.
        if (vertices.Count == 0)
        {
            Cache.Add(source, null);
            return null;
        }

        // boneMap lists old bone indices in order of first use, and boneRemap maps each old index
        // back to its new position.
        var boneMap = new List<int>();
        var boneRemap = new Dictionary<int, int>();
        var newWeights = new BoneWeight[vertices.Count];
        for (var vertex = 0; vertex < newWeights.Length; vertex++)
        {
            var weight = weights[vertices[vertex]];
            var indices = new[] { weight.boneIndex0, weight.boneIndex1, weight.boneIndex2, weight.boneIndex3 };
            var values = new[] { weight.weight0, weight.weight1, weight.weight2, weight.weight3 };
            for (var slot = 0; slot < 4; slot++)
            {
                if (values[slot] <= 0f)
                {
                    // A zero weight adds nothing, and its old index may not exist in the compact
                    // list, so it is reset to 0.
                    indices[slot] = 0;
                    continue;
                }
                if (!boneRemap.TryGetValue(indices[slot], out var mapped))
                {
                    mapped = boneMap.Count;
                    boneRemap.Add(indices[slot], mapped);
                    boneMap.Add(indices[slot]);
                }
                indices[slot] = mapped;
            }
            weight.boneIndex0 = indices[0];
            weight.boneIndex1 = indices[1];
            weight.boneIndex2 = indices[2];
            weight.boneIndex3 = indices[3];
            newWeights[vertex] = weight;
        }

        var mesh = new Mesh
        {
            name = source.name + "_PromeiaFirstPerson",
            indexFormat = vertices.Count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16
        };
        mesh.vertices = Subset(source.vertices, vertices);
        // Optional channels are copied only when the source has one value per vertex.
        if (source.normals.Length == source.vertexCount) mesh.normals = Subset(source.normals, vertices);
        if (source.tangents.Length == source.vertexCount) mesh.tangents = Subset(source.tangents, vertices);
        if (source.colors32.Length == source.vertexCount) mesh.colors32 = Subset(source.colors32, vertices);
        // All eight UV channels are read as Vector4 so that every component is kept.
        for (var channel = 0; channel < 8; channel++)
        {
            var uvs = new List<Vector4>();
            source.GetUVs(channel, uvs);
            if (uvs.Count == source.vertexCount) mesh.SetUVs(channel, Subset(uvs.ToArray(), vertices));
        }
        for (var shape = 0; shape < source.blendShapeCount; shape++)
        {
            var name = source.GetBlendShapeName(shape);
            // Only blend shapes named with the opt_ prefix are kept, and only their first frame,
            // without normal or tangent deltas.
            if (!name.StartsWith("opt_", StringComparison.Ordinal)) continue;
            var oldDeltas = new Vector3[source.vertexCount];
            source.GetBlendShapeFrameVertices(shape, 0, oldDeltas, null, null);
            var deltas = Subset(oldDeltas, vertices);
            var affectsVisibleMesh = false;
            foreach (var delta in deltas)
            {
                // A squared threshold of 1e-14 means a kept vertex must move more than 1e-7 for
                // the shape to be kept.
                if (delta.sqrMagnitude <= 0.00000000000001f) continue;
                affectsVisibleMesh = true;
                break;
            }
            if (!affectsVisibleMesh) continue;
            mesh.AddBlendShapeFrame(name, source.GetBlendShapeFrameWeight(shape, 0), deltas, null, null);
        }
        mesh.boneWeights = newWeights;
        // Reordered through boneMap, so new bone i uses the bindpose of old bone boneMap[i], which
        // matches the bone array Convert builds.
        mesh.bindposes = Subset(source.bindposes, boneMap);
        mesh.subMeshCount = triangleGroups.Count;
        // Bounds are not computed for each submesh; they are computed once on the next line.
        for (var submesh = 0; submesh < triangleGroups.Count; submesh++) mesh.SetTriangles(triangleGroups[submesh], submesh, false);
        mesh.RecalculateBounds();

        // Stores old bone indices and old submesh indices so Convert can rebuild each renderer's
        // bones and materials.
        var entry = new Entry { Mesh = mesh, BoneIndices = boneMap.ToArray(), MaterialSlots = materialSlots.ToArray() };
        Cache.Add(source, entry);
        return entry;
    }

    private static T[] Subset<T>(T[] source, List<int> indices)
    {
        var result = new T[indices.Count];
        // For example, indices [5,9,2] return source[5], source[9] and source[2].
        for (var index = 0; index < indices.Count; index++) result[index] = source[indices[index]];
        return result;
    }

    public static GameObject Convert(GameObject model)
    {
        // The grants are read before StripSimulation removes the grant component, and are then
        // passed to the pose.
        var rotationGrant = model.GetComponent<PromeiaSourceRotationGrant>();
        var sourceGrants = rotationGrant ? rotationGrant.grants : null;
        var arms = ArmBones(model);
        foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var entry = Get(renderer, arms);
            if (entry == null)
            {
                // The renderer is disabled first because Destroy only takes effect at the end of
                // the frame in play mode.
                renderer.enabled = false;
                Remove(renderer);
                continue;
            }
            var oldBones = renderer.bones;
            var oldMaterials = renderer.sharedMaterials;
            var bones = new Transform[entry.BoneIndices.Length];
            var materials = new Material[entry.MaterialSlots.Length];
            // Bones are rebuilt in compact order so that they match the bindposes and bone weights
            // of the new mesh.
            for (var index = 0; index < bones.Length; index++) bones[index] = oldBones[entry.BoneIndices[index]];
            for (var index = 0; index < materials.Length; index++) materials[index] = oldMaterials[entry.MaterialSlots[index]];
            renderer.sharedMesh = entry.Mesh;
            renderer.bones = bones;
            renderer.sharedMaterials = materials;
            // Four-bone quality matches the four weight slots kept per vertex.
            renderer.quality = SkinQuality.Bone4;
            renderer.updateWhenOffscreen = true;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // Pose, lighting and outfit setup run after the renderer swaps, so they work with the
        // converted renderers.
        StripSimulation(model);
        var outfit = model.GetComponent<PromeiaOutfitState>();
        if (outfit) outfit.ConfigureFirstPersonView();
        var pose = model.GetComponent<PromeiaViewModelPose>();
        if (!pose) pose = model.AddComponent<PromeiaViewModelPose>();
        pose.SourceGrants = sourceGrants;
        pose.Initialize();
        var lighting = model.GetComponent<PromeiaAdaptiveLighting>();
        if (lighting) lighting.Rebind();
        if (outfit) outfit.Rebind();
        // The model is changed in place and returned.
        return model;
    }

    /// <summary>
    /// Disables and then removes every collider, and every component whose full type name is in the
    /// list; the match is by name string, so other types stay.
    /// </summary>
    public static void StripSimulation(GameObject model)
    {
        foreach (var collider in model.GetComponentsInChildren<Collider>(true)) { collider.enabled = false; Remove(collider); }
        foreach (var component in model.GetComponentsInChildren<MonoBehaviour>(true))
        {
            // Destroyed components and components with missing scripts compare as null and are
            // skipped.
            if (!component) continue;
            var type = component.GetType().FullName;
            if (type != "PromeiaSuit.PromeiaSecondaryMotion" && type != "PromeiaSuit.PromeiaHeadTracking" && type != "PromeiaSuit.PromeiaFace" && type != "PromeiaSuit.PromeiaToonFrame" && type != "PromeiaSuit.PromeiaSourceRotationGrant" && type != "PromeiaSuit.PromeiaReactionFace" && type != "JigglePhysics.JiggleRigBuilder") continue;
            component.enabled = false;
            Remove(component);
        }
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame in play mode, and DestroyImmediate is used in
    /// edit mode, where Destroy is not allowed.
    /// </summary>
    private static void Remove(UnityEngine.Object component)
    {
        if (Application.isPlaying) UnityEngine.Object.Destroy(component);
        else UnityEngine.Object.DestroyImmediate(component);
    }

    /// <summary>
    /// Destroys only the generated meshes, not the source meshes; renderers still using a generated
    /// mesh lose it.
    /// </summary>
    public static void Clear()
    {
        foreach (var entry in Cache.Values)
        {
            if (entry != null && entry.Mesh) Remove(entry.Mesh);
        }
        Cache.Clear();
    }

    private sealed class Entry
    {
        public Mesh Mesh;
        public int[] BoneIndices;
        public int[] MaterialSlots;
    }
}
