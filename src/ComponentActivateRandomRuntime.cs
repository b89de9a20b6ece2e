/*
 * Deactivates this object on wake unless a random roll keeps it. Group 0 rolls alone; grouped
 * components under one root share one roll per group number, each staying active only if it falls
 * in its window SelectionStart to SelectionStart + Probability.
 */
using System.Collections.Generic;
using UnityEngine;

public class ComponentActivateRandomRuntime : MonoBehaviour
{
    public float Probability = 0f;
    public int Group = 0;
    public float SelectionStart = 0f;

    [System.NonSerialized]
    private bool rollResolved;
    [System.NonSerialized]
    private float sharedRoll;

    private void Awake()
    {
        if (Probability >= 1f) return;

        bool stayActive;
        if (Group != 0)
        {
            if (!rollResolved) ResolveGroupRollsForRoot();
            // Example: windows 0–0.3 and 0.3–1 with a roll of 0.5 keep only the second; a roll of
            // exactly 0.3 keeps both.
            stayActive = sharedRoll >= SelectionStart
                      && sharedRoll <= SelectionStart + Probability;
        }
        else
        {
            stayActive = Random.value <= Probability;
        }

        if (!stayActive) gameObject.SetActive(false);
    }

    private void ResolveGroupRollsForRoot()
    {
        ComponentActivateRandomRuntime[] all = transform.root.GetComponentsInChildren<ComponentActivateRandomRuntime>(true);
        Dictionary<int, float> rollByGroup = new Dictionary<int, float>();

        for (int i = 0; i < all.Length; i++)
        {
            ComponentActivateRandomRuntime candidate = all[i];
            // Skipping resolved components keeps rolls given earlier in the same root from being
            // redrawn.
            if (candidate.Group == 0 || candidate.rollResolved) continue;

            float existing;
            if (!rollByGroup.TryGetValue(candidate.Group, out existing))
            {
                existing = Random.value;
                rollByGroup[candidate.Group] = existing;
            }

            candidate.sharedRoll = existing;
            candidate.rollResolved = true;
        }
    }
}
