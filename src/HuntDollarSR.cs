using System.Collections;
using UnityEngine;

/// <summary>
/// Renames this object and the objects of all its colliders to CharcoalBriquette(Clone) after 3 seconds
/// </summary>
public class HuntDollarSR : MonoBehaviour
{
    /// <summary>
    /// WaitForSeconds counts scaled time. If the object is deactivated first, the rename never
    /// happens.
    /// </summary>
    IEnumerator Start()
    {
        // Wait for 3 seconds
        yield return new WaitForSeconds(3f);

        string briquetteName = "CharcoalBriquette(Clone)";

        // Rename this object
        gameObject.name = briquetteName;
        //iterate to all the children and sets their names to CharcoalBriquette
        Component[] components = GetComponentsInChildren<Collider>(true);
        // Inactive children are included. Only objects carrying a collider are renamed, once for
        // each collider they hold.
        for (int i = 0; i < components.Length; i++)
        {
            components[i].gameObject.name = briquetteName;
        }
    }
}
