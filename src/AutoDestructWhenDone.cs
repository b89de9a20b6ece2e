using UnityEngine;

/// <summary>
/// Destroys this GameObject once every particle system and audio source in it
/// (including children) has finished.
/// </summary>
public class AutoDestructWhenDone : MonoBehaviour
{
    [Tooltip("Seconds between checks.")]
    public float PollInterval = 0.5f;

    [Tooltip("Seconds after enabling before the first check, so a delayed start is not mistaken for finished.")]
    public float StartGrace = 1f;

    ParticleSystem[] m_systems;
    AudioSource[] m_sources;
    float m_nextPoll;

    void OnEnable()
    {
        // The first check waits at least StartGrace, and never less than one PollInterval.
        m_nextPoll = Time.time + Mathf.Max(StartGrace, PollInterval);
    }

    void Update()
    {
        if (!Application.isPlaying) return;
        if (Time.time < m_nextPoll) return;
        m_nextPoll = Time.time + PollInterval;

        if (m_systems == null)
        {
            // Components are gathered once, at the first check, including inactive ones.
            m_systems = GetComponentsInChildren<ParticleSystem>(true);
            m_sources = GetComponentsInChildren<AudioSource>(true);
        }

        // Stopped is not finished: particles already alive still burn off their lifetime.
        foreach (ParticleSystem ps in m_systems)
        {
            // IsAlive(false) checks only this system; child systems are in the list on their own.
            if (ps != null && ps.gameObject.activeInHierarchy && ps.IsAlive(false)) return;
        }
        foreach (AudioSource src in m_sources)
        {
            if (src != null && src.gameObject.activeInHierarchy && src.isPlaying) return;
        }
        // Inactive objects are ignored, so a disabled effect never holds the object alive.
        Destroy(gameObject);
    }
}
