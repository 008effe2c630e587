using UnityEngine;

namespace PromeiaSuit;

/// <summary>
/// Flashes the white overlay for a moment whenever the cloak appears or disappears. The overlay is
/// found by name, so the component needs no serialized fields.
/// </summary>
public sealed class PromeiaCloakSpark : MonoBehaviour
{
    const string OverlayName = "Promeia White Flash Overlay";
    const float Duration = .25f;
    static readonly int AlphaId = Shader.PropertyToID("_PromeiaFlashAlpha");
    Renderer overlay;
    MaterialPropertyBlock block;
    float started;
    bool playing, firstPerson;

    Renderer Overlay()
    {
        if (!overlay)
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                if (renderer.name == OverlayName) { overlay = renderer; break; }
        return overlay;
    }

    /// <summary>
    /// The flash is the same whether the cloak is shown or hidden; a new call restarts it.
    /// </summary>
    public void Play(bool visible)
    {
        if (firstPerson || !Overlay()) return;
        started = Time.unscaledTime;
        playing = true;
        overlay.enabled = true;
        Write(1f);
    }

    public void DisableFirstPersonVisuals()
    {
        firstPerson = true;
        playing = false;
        if (Overlay()) overlay.enabled = false;
    }

    void Write(float alpha)
    {
        if (block == null) block = new MaterialPropertyBlock();
        // The existing block is read first, so values set by other scripts are kept.
        overlay.GetPropertyBlock(block);
        block.SetFloat(AlphaId, alpha);
        overlay.SetPropertyBlock(block);
    }

    void Awake() { if (Overlay()) overlay.enabled = false; }

    // The alpha fades linearly from 1 to 0 over Duration, then the overlay is hidden again.
    void LateUpdate()
    {
        if (!playing) return;
        if (!overlay) { playing = false; return; }
        float t = (Time.unscaledTime - started) / Duration;
        if (t < 1f) { Write(1f - t); return; }
        playing = false;
        Write(0f);
        overlay.enabled = false;
    }
}
