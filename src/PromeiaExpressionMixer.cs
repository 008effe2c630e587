/*
 * Drives face blend shapes on every skinned mesh under a model toward the weights of an expression
 * profile. The constructor gives each distinct shape name across all profiles a slot and marks the
 * slots that any profile flags as eye or mouth shapes. It also maps each slot to every mesh's
 * shape index, which is -1 where that mesh lacks the shape. Step builds the target from one
 * profile, eases the current values toward it, and writes them damped by the meshes' own blink and
 * speech weights.
 */
namespace PromeiaSuit;
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class PromeiaExpressionMixer
{
    sealed class Binding { public SkinnedMeshRenderer Renderer; public int[] Indices; public int Blink, Open, Round; }
    readonly List<string> shapes = new List<string>();
    readonly Dictionary<string,int> slots = new Dictionary<string,int>();
    readonly List<Binding> bindings = new List<Binding>();
    float[] values, target;
    bool[] eyes, mouth;
    public PromeiaExpressionMixer(GameObject model)
    {
        foreach (PromeiaExpression state in Enum.GetValues(typeof(PromeiaExpression)))
            foreach (PromeiaExpressionWeight w in PromeiaExpressionProfiles.Weights(state))
                if (!slots.ContainsKey(w.Shape)) { slots[w.Shape] = shapes.Count; shapes.Add(w.Shape); }
        // These four arrays share one length and are indexed by slot.
        values = new float[shapes.Count]; target = new float[shapes.Count]; eyes = new bool[shapes.Count]; mouth = new bool[shapes.Count];
        foreach (PromeiaExpression state in Enum.GetValues(typeof(PromeiaExpression)))
            foreach (PromeiaExpressionWeight w in PromeiaExpressionProfiles.Weights(state)) { int i = slots[w.Shape]; eyes[i] |= w.Eyes; mouth[i] |= w.Mouth; }
        foreach (SkinnedMeshRenderer r in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Renderers with no shared mesh, and those PromeiaInkOutline.IsInk accepts, get no
            // binding and are never written.
            if (!r.sharedMesh || PromeiaInkOutline.IsInk(r)) continue;
            Binding b = new Binding { Renderer = r, Indices = new int[shapes.Count], Blink = r.sharedMesh.GetBlendShapeIndex("blink"), Open = r.sharedMesh.GetBlendShapeIndex("speech_open"), Round = r.sharedMesh.GetBlendShapeIndex("speech_round") };
            for (int i = 0; i < shapes.Count; i++) b.Indices[i] = r.sharedMesh.GetBlendShapeIndex(shapes[i]);
            bindings.Add(b);
        }
    }
    public void Step(PromeiaExpression state, float delta, bool immediate = false)
    {
        Array.Clear(target,0,target.Length);
        foreach (PromeiaExpressionWeight w in PromeiaExpressionProfiles.Weights(state)) target[slots[w.Shape]] = w.Weight;
        // The easing factor is 1 - exp(-13·dt), with dt clamped to 0 to 0.1. At dt 1/60 it is
        // about 0.195, and at dt 0.1 or more it is about 0.727. Dead always snaps at once.
        float t = immediate || state == PromeiaExpression.Dead ? 1 : 1 - Mathf.Exp(-Mathf.Clamp(delta,0f,.1f)*13);
        for (int i = 0; i < values.Length; i++) values[i] = Mathf.Lerp(values[i], target[i], t);
        foreach (Binding b in bindings)
        {
            if (!b.Renderer) continue;
            float closed = b.Blink < 0 ? 0f : Mathf.Clamp01(b.Renderer.GetBlendShapeWeight(b.Blink) / 100f);
            // Blink is read on a 0–100 scale, while speech_open counts as fully open at 85 or
            // above.
            float open = b.Open < 0 ? 0f : Mathf.Clamp01(b.Renderer.GetBlendShapeWeight(b.Open) / 85f);
            // Dead forces the lids shut and zeroes speech. Because closed becomes 1, every
            // eye-flagged shape is written as 0.
            if (state == PromeiaExpression.Dead)
            {
                closed = 1f; open = 0f;
                if (b.Blink >= 0) b.Renderer.SetBlendShapeWeight(b.Blink, 100);
                if (b.Open >= 0) b.Renderer.SetBlendShapeWeight(b.Open, 0);
                if (b.Round >= 0) b.Renderer.SetBlendShapeWeight(b.Round, 0);
            }
            for (int i = 0; i < values.Length; i++) if (b.Indices[i] >= 0)
            {
                float v = values[i];
                if (eyes[i]) v *= 1 - closed;
                // Mouth shapes are cut by at most 55%. For example, 0.85 with the mouth fully open
                // becomes 0.3825, which is written as 38.25.
                if (mouth[i]) v *= 1 - open*.55f;
                b.Renderer.SetBlendShapeWeight(b.Indices[i], v*100);
            }
        }
    }
}
