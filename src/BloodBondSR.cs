using UnityEngine;

public class BloodBondSR : MonoBehaviour
{
    // The name this object and its colliders are given on Awake.
    private const string RESTORED_NAME = "Ammo_69_CashMoney_D100(Clone)";

    private void Awake()
    {
        string restoredName = RESTORED_NAME;
        gameObject.name = restoredName;

        // Colliders on child GameObjects carry the same name.
        Collider[] cols = GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < cols.Length; i++)
        {
            cols[i].gameObject.name = restoredName;
        }
    }
}
