/*
 * Plays a random clip after a random delay once a random number of shots, between minShots and
 * maxShots, has been fired in a burst; a gap longer than resetTime restarts the count. Shots are
 * detected each frame from the chamber's spent flag turning true while full, and the sound goes
 * through the weapon's AudioSource, added if absent.
 */
using UnityEngine;
using FistVR;
using System.Collections;

public class CooldownSound : MonoBehaviour
{
    public ClosedBoltWeapon weapon;
    public AudioClip[] audioClips;
    public float volume = 1.0f;
    public int minShots = 5;
    public int maxShots = 10;
    public float minDelay = 0.5f;
    public float maxDelay = 2.0f;
    public float resetTime = 1.5f;

    private AudioSource audioSource;
    private float lastShotTime = 0f;
    private bool lastRoundSpent;
    private int shotCounter = 0;
    private int nextShotThreshold;
    private bool isPlayingSound = false;

    private void Start()
    {
        if (weapon == null)
        {
            weapon = GetComponent<ClosedBoltWeapon>();
        }
        if (weapon == null)
        {
            Debug.LogError("CooldownSound: Weapon reference is missing. Attach this script to a ClosedBoltWeapon.");
            enabled = false;
            return;
        }

        audioSource = weapon.gameObject.GetComponent<AudioSource>();
        if (audioSource == null)
        {
            audioSource = weapon.gameObject.AddComponent<AudioSource>();
        }
        audioSource.spatialBlend = 1f;
        audioSource.playOnAwake = false;
        audioSource.rolloffMode = AudioRolloffMode.Logarithmic; // Sound fades over distance

        lastRoundSpent = weapon.Chamber.IsSpent;
        SetNewShotThreshold();
    }

    private void Update()
    {
        DetectFiring();
    }

    private void DetectFiring()
    {
        // A shot counts only on the frame the spent flag rises, so a spent case left in the
        // chamber is not counted again.
        if (weapon.Chamber.IsFull && weapon.Chamber.IsSpent && !lastRoundSpent)
        {
            OnWeaponFired();
        }
        lastRoundSpent = weapon.Chamber.IsSpent;
    }

    private void OnWeaponFired()
    {
        float currentTime = Time.time;
        float timeSinceLastShot = currentTime - lastShotTime;
        if (timeSinceLastShot > resetTime)
        {
            shotCounter = 0;
            SetNewShotThreshold();
        }

        shotCounter++;
        lastShotTime = currentTime;

        if (shotCounter >= nextShotThreshold)
        {
            StartCoroutine(PlaySoundWithDelay());
            // The counter restarts after each sound, so a long burst can trigger again after
            // another threshold of shots.
            shotCounter = 0;
            SetNewShotThreshold();
        }
    }

    private IEnumerator PlaySoundWithDelay()
    {
        // While one sound is pending or playing, further requests end at once and are dropped
        // rather than queued.
        if (!isPlayingSound)
        {
            isPlayingSound = true;
            float delay = Random.Range(minDelay, maxDelay);
            yield return new WaitForSeconds(delay);
            
            // Select a random sound clip
            if (audioClips.Length > 0)
            {
                int randomIndex = Random.Range(0, audioClips.Length);
                audioSource.clip = audioClips[randomIndex];
                audioSource.PlayOneShot(audioSource.clip, volume);
                yield return new WaitForSeconds(audioSource.clip.length);
            }

            isPlayingSound = false;
        }
    }

    private void SetNewShotThreshold()
    {
        // The upper bound of integer Random.Range is exclusive, so +1 makes maxShots reachable;
        // with 5 and 10 the threshold is 5 to 10.
        nextShotThreshold = Random.Range(minShots, maxShots + 1);
    }
}
