using UnityEngine;

public class RandomSpinOnSpawn : MonoBehaviour
{
    private Rigidbody rb;

    // spin strength
    public float spinForce = 0.5f; 

    // axis for the torque
    public Vector3 torqueAxis = new Vector3(1f, 0f, 0f);

    void Start()
    {
        rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            // random rotation
            transform.rotation = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0);

            // apply spin torque to the rigidbody
            rb.AddTorque(torqueAxis.normalized * spinForce, ForceMode.Impulse);
        }
    }
}
