using UnityEngine;

public class BloodBondSR : MonoBehaviour
{
    // The name this object and its colliders are given on Awake.
    private const string RESTORED_NAME = "Ammo_69_CashMoney_D100(Clone)";

    private void Awake()
    {
        gameObject.name = RESTORED_NAME;

        // Colliders on child GameObjects carry the same name.
        Collider[] cols = GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < cols.Length; i++)
        {
            cols[i].gameObject.name = RESTORED_NAME;
        }
    }
}
