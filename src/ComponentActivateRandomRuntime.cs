/*
 * On Awake, each component either keeps its GameObject active or deactivates it at random. With
 * Group 0 it keeps the object with chance Probability. With a nonzero Group, all members of that
 * group under the same root share one roll, and each member stays active only if the roll falls in
 * its window [SelectionStart, SelectionStart + Probability].
 */
using System.Collections.Generic;
using UnityEngine;

public class ComponentActivateRandomRuntime : MonoBehaviour
{
    public float Probability;
    public int Group;
    public float SelectionStart;

    [System.NonSerialized] private bool rollResolved;
    [System.NonSerialized] private float sharedRoll;

    private void Awake()
    {
        if (Probability >= 1f)
        {
            return;
        }

        bool active;
        if (Group != 0)
        {
            if (!rollResolved)
            {
                ResolveGroupRollsForRoot();
            }
            // Both bounds are inclusive. For example, with windows 0–0.5 and 0.5–1, a roll of 0.3
            // keeps only the first, while a roll of exactly 0.5 keeps both.
            active = sharedRoll >= SelectionStart && sharedRoll <= SelectionStart + Probability;
        }
        else
        {
            active = Random.value <= Probability;
        }

        if (!active)
        {
            gameObject.SetActive(false);
        }
    }

    private void ResolveGroupRollsForRoot()
    {
        ComponentActivateRandomRuntime[] all =
            transform.root.GetComponentsInChildren<ComponentActivateRandomRuntime>(true);

        var rollByGroup = new Dictionary<int, float>();
        for (int i = 0; i < all.Length; i++)
        {
            ComponentActivateRandomRuntime mate = all[i];
            // Members already given a roll are skipped, so later callers never reroll a group.
            if (mate.Group == 0 || mate.rollResolved)
            {
                continue;
            }

            if (!rollByGroup.TryGetValue(mate.Group, out float roll))
            {
                roll = Random.value;
                rollByGroup[mate.Group] = roll;
            }

            mate.sharedRoll = roll;
            mate.rollResolved = true;
        }
    }
}
