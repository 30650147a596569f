using UnityEngine;

public class GunStockLace : MonoBehaviour
{
    public float length = 0.5f;
    public float gravity = 9.81f;
    public float damping = 0.05f;
    public float maxDeviationAngle = 45.0f;
    public LayerMask collisionMask;
    public bool showGizmos = false;

    private Vector3 pendulumDirection;     // current swing direction
    private Vector3 angularVelocity;       // angular speed (radians/sec)
    private Quaternion baseRotation;
    private Vector3 restDirection;
    private Vector3 previousPosition;

    void Start()
    {
        // The rest direction is captured in world space once, so later rotation of the stock does
        // not move it.
        baseRotation = transform.rotation;
        restDirection = baseRotation * Vector3.down;
        pendulumDirection = restDirection;
        previousPosition = transform.position;
    }

    void FixedUpdate()
    {
        // Compute position-based motion (mimics real-world gun motion)
        Vector3 currentPosition = transform.position;
        Vector3 deltaPos = currentPosition - previousPosition;
        previousPosition = currentPosition;

        // Estimate angular acceleration from physical motion
        float dt = Time.fixedDeltaTime;
        // The magnitude is sin(angle) * gravity / length. With the defaults, a lace 30° off rest
        // gets about 9.8 rad/s².
        Vector3 gravityTorque = Vector3.Cross(pendulumDirection.normalized, Vector3.down) * gravity / length;

        // Add bounce from physical displacement
        Vector3 positionBasedAccel = Vector3.Cross(deltaPos, pendulumDirection.normalized) * 10f / dt; // tune 10f for strength
        // deltaPos / dt is the pivot's velocity, so the push grows with how fast the gun moves. The
        // cross product turns it into a spin that swings the tip back, against the motion.
        angularVelocity += (gravityTorque + positionBasedAccel) * dt;
        // Per-step factor: damping 0.05 at dt 0.02 keeps 0.999 of the spin.
        angularVelocity *= Mathf.Clamp01(1f - damping * dt);

        // Apply rotation
        Quaternion deltaRotation = Quaternion.Euler(angularVelocity * dt * Mathf.Rad2Deg);
        pendulumDirection = deltaRotation * pendulumDirection;

        // The wall check runs before the angle clamp, so the clamp has the last word.
        HandleCollisionLimits();
        ClampToMaxAngle();

        // Apply rotation
        transform.rotation = Quaternion.FromToRotation(restDirection, pendulumDirection) * baseRotation;
    }

    void HandleCollisionLimits()
    {
        if (Physics.Raycast(transform.position, pendulumDirection, out RaycastHit hit, length, collisionMask))
        {
            Vector3 wallNormal = hit.normal;
            Vector3 reflected = Vector3.ProjectOnPlane(pendulumDirection, wallNormal).normalized;
            float angle = Vector3.Angle(pendulumDirection, reflected);

            // Turn onto the wall's plane and drop the spin into the wall
            pendulumDirection = Vector3.RotateTowards(pendulumDirection, reflected, angle * Mathf.Deg2Rad, 0f);
            angularVelocity = Vector3.ProjectOnPlane(angularVelocity, Vector3.Cross(pendulumDirection, wallNormal));
        }
    }

    void ClampToMaxAngle()
    {
        float angleFromRest = Vector3.Angle(restDirection, pendulumDirection);
        if (angleFromRest > maxDeviationAngle)
        {
            // Rotating from rest by exactly the limit puts the lace on the edge of the cone, on
            // the side where it was.
            pendulumDirection = Vector3.RotateTowards(restDirection, pendulumDirection, maxDeviationAngle * Mathf.Deg2Rad, 0f);
            angularVelocity *= 0.5f; // dampen spin when clamped
        }
    }

    void OnDrawGizmos()
    {
        if (!showGizmos) return;
        Gizmos.color = Color.yellow;
        Gizmos.DrawLine(transform.position, transform.position + pendulumDirection * length);
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position + pendulumDirection * length, 0.02f);
    }
}
