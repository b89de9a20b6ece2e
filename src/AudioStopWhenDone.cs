using UnityEngine;

/// <summary>
/// When enabled, restarts a looping audio source that is not playing, then
/// stops the loop after Delay + Duration seconds and disables itself.
/// Disabling the component cancels the pending stop.
/// </summary>
public class AudioStopWhenDone : MonoBehaviour
{
    public AudioSource Src;
    public float Delay = 0f;
    public float Duration = 1f;

    void Awake()
    {
        if (Src == null) Src = GetComponent<AudioSource>();
    }

    void OnEnable()
    {
        // Clears a stop still pending from a previous enable so it cannot cut the new run short.
        CancelInvoke();
        if (Src != null && Src.loop && !Src.isPlaying) Src.Play();
        // A Duration of 0 or less leaves the loop running; a negative Delay counts as 0.
        if (Duration > 0f) Invoke("StopLoop", Mathf.Max(0f, Delay) + Duration);
    }

    void OnDisable()
    {
        CancelInvoke();
    }

    void StopLoop()
    {
        if (Src != null && Src.loop) Src.Stop();
        // Disabling cancels any other pending invoke through OnDisable.
        enabled = false;
    }
}
