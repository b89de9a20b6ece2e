using UnityEngine;

/// <summary>
/// Drives the shader property _ErosionValue on a prop's renderers through one reusable
/// MaterialPropertyBlock (never touching sharedMaterial). `Burn` runs from 0 (whole) to
/// 1 (gone) and is written to the shader as 1 - Burn.
///
/// • Set `Burn` directly, from a script, a timeline or the editor.
/// • Call BurnOver(seconds) and it ramps up to 1 by itself.
/// • Call Restore() to make the prop whole again.
/// </summary>
[ExecuteInEditMode]
public class CryErosionDriver : MonoBehaviour
{
    static readonly int ErosionValueId = Shader.PropertyToID("_ErosionValue");

    public Renderer[] Renderers;

    [Range(0f, 1f)]
    public float Burn = 0f;

    /// <summary>Starts the burn running on its own, ending at full burn.</summary>
    public void BurnOver(float seconds)
    {
        // Rate covers what remains: at Burn 0.4 over 2 seconds it is 0.3 per second.
        _burnRate = seconds > 0.0001f ? (1f - Burn) / seconds : 0f;
        // Zero or negative seconds burns at once.
        if (_burnRate <= 0f) Burn = 1f;
    }

    /// <summary>Clears the burn, for a scene that resets.</summary>
    public void Restore()
    {
        _burnRate = 0f;
        Burn = 0f;
        Apply(true);
    }

    void LateUpdate()
    {
        if (_burnRate > 0f && Application.isPlaying)
        {
            Burn = Mathf.Min(1f, Burn + _burnRate * Time.deltaTime);
            if (Burn >= 1f) _burnRate = 0f;
        }
        Apply(false);
    }

    void OnValidate()
    {
        Apply(true);
    }

    MaterialPropertyBlock _block;
    float _burnRate;
    float _lastApplied = -1f;

    void Apply(bool force)
    {
        float t = Mathf.Clamp01(Burn);
        // Skips rewriting the blocks when the value has not changed; Restore and OnValidate force
        // it.
        if (!force && Mathf.Approximately(t, _lastApplied)) return;
        _lastApplied = t;
        if (Renderers == null || Renderers.Length == 0)
        {
            Renderers = GetComponentsInChildren<Renderer>(true);
        }
        if (_block == null) _block = new MaterialPropertyBlock();

        // Gone means gone: at full burn the renderers are switched off.
        bool gone = t >= 1f;

        for (int i = 0; i < Renderers.Length; i++)
        {
            Renderer r = Renderers[i];
            if (r == null) continue;
            // Reading the block first keeps other properties already on the renderer.
            r.GetPropertyBlock(_block);
            _block.SetFloat(ErosionValueId, 1f - t);
            r.SetPropertyBlock(_block);
            if (HideWhenGone) r.enabled = !gone;
        }
    }
    public bool HideWhenGone = true;
}
