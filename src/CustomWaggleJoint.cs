/*
 * Simulates a point hanging off this transform at distanceLimit, swinging only about a hinge axis
 * within angle limits, and optionally turns a graphic to face it. Start places the point along the
 * waggle direction. Each Execute, run from Update unless ManualExecution is set, applies gravity
 * and damping, can pull the point toward its rest direction, projects it back onto the hinge
 * circle and derives velocity from that constrained move.
 */
using UnityEngine;

//generic code for simulating a swinging particle attached to an object.
public class CustomWaggleJoint : MonoBehaviour
{
    public bool useSpring;
    public float distanceLimit = 0.25f;
    public float angleLimitLeft = 45f; 
    public float angleLimitRight = 45f; 
    /// <summary>
    /// Fraction of velocity lost per second, applied in a form that does not depend on frame rate.
    /// </summary>
    public float damping = 0f;
    public float gravityScale = 1f;
    /// <summary>
    /// Fraction of the gap to the rest point closed per second: 0.95 leaves 5 percent after one
    /// second, however that second is split into frames.
    /// </summary>
    public float springApproachRate = 0.95f;
    public float onHitLimitCooldown = 0.05f;
    public Vector3 waggleAxis = Vector3.up;
    public Vector3 rotationAxis = Vector3.right;
	public bool invertWaggleAxis;
    public Transform hingeGraphic;
    public Vector3 hingeGraphicRotationOffset;

	[Header("Gizmo Options")]
    public bool debugGizmos = false;
    public bool showRotationExtremes = false;
    public bool showRotationDirectionArrows = false;
    /// <summary>
    /// When set, Update does nothing and Execute must be called from elsewhere.
    /// </summary>
    public bool ManualExecution;

	Vector3 particlePos;
    Vector3 particleVel;
	bool leftCatchState;
	bool rightCatchState;
    float lastTouchTime = float.MinValue;

    Vector3 EffectiveWaggleDir()
    {
        return transform.TransformDirection(invertWaggleAxis ? -waggleAxis : waggleAxis);
    }

    /// <summary>
    /// Inverting the waggle axis swaps which limit bounds the negative side: left 30 and right 60
    /// give -60..30 normally and -30..60 when inverted.
    /// </summary>
    void GetEffectiveAngleLimits(out float effectiveAngleMin, out float effectiveAngleMax)
    {
        if (invertWaggleAxis)
        {
            effectiveAngleMin = -angleLimitLeft;
            effectiveAngleMax = angleLimitRight;
        }
        else
        {
            effectiveAngleMin = -angleLimitRight;
            effectiveAngleMax = angleLimitLeft;
        }
    }

    /// <summary>
    /// Puts the point at rest along the waggle direction with no velocity.
    /// </summary>
    public void ResetParticlePos()
    {
        particlePos = transform.position + EffectiveWaggleDir() * distanceLimit;
        particleVel = Vector3.zero;
    }

    void OnHitLimit(float angularVelocity)
    {
    }

    public void Execute()
    {
		float deltaTime = Time.deltaTime;
        Transform pivotPoint = transform;
        Vector3 acceleration = Physics.gravity * gravityScale;
        Vector3 previousPos = this.particlePos;
        Vector3 newVel = particleVel * Mathf.Pow(1f - damping, deltaTime) + acceleration * deltaTime; //update velocity
        Vector3 tentativePosition = previousPos + newVel * deltaTime; //update position from velocity
        Vector3 hingeAxis = pivotPoint.TransformDirection(rotationAxis.normalized); //this should be left/right pointing axis
        Vector3 hingeDirection = EffectiveWaggleDir();
        if(useSpring)
        tentativePosition = Vector3.Lerp(tentativePosition, pivotPoint.position + hingeDirection * distanceLimit, 1 - Mathf.Pow(1f - springApproachRate, deltaTime)); //apply basic spring
        GetEffectiveAngleLimits(out float effectiveAngleMin, out float effectiveAngleMax);
        // The projection discards any off-hinge offset and distance, so the point always ends
        // distanceLimit away from the pivot.
        particlePos = ProjectOnHinge(tentativePosition, pivotPoint.position, hingeAxis, hingeDirection, distanceLimit, effectiveAngleMin, effectiveAngleMax);
        // Velocity is taken from the constrained move, so motion past a limit is lost rather than
        // stored. A paused frame (no time passed) keeps the velocity it had.
        if (deltaTime > 0f)
            particleVel = (particlePos - previousPos) / deltaTime;
        if (hingeGraphic != null)
            hingeGraphic.rotation = Quaternion.LookRotation(particlePos - pivotPoint.position, hingeAxis) * Quaternion.Euler(hingeGraphicRotationOffset);
    }

    /// <summary>
    /// Rebuilds the point from its clamped angle by rotating the rest direction about the hinge
    /// axis and placing it distanceLimit from the pivot.
    /// </summary>
    Vector3 ProjectOnHinge(Vector3 point, Vector3 hingePivot, Vector3 hingeAxis, Vector3 hingeDirection, float distanceLimit, float angleMin, float angleMax)
    {
        float ang = ToHingeAngle(point, hingePivot, hingeAxis, hingeDirection);
        ang = Mathf.Clamp(ang, angleMin, angleMax);
        var quat = Quaternion.AngleAxis(ang, hingeAxis);
        var projDir = quat * hingeDirection;
        var projPoint = projDir * distanceLimit + hingePivot;
        return projPoint;
    }

    float ToHingeAngle(Vector3 point, Vector3 hingePivot, Vector3 hingeAxis, Vector3 hingeDirection)
    {
        var dirToPoint = point - hingePivot;
        var projDirToPoint = Vector3.ProjectOnPlane(dirToPoint, hingeAxis).normalized;
        return SignedAngle(hingeDirection, projDirToPoint, hingeAxis);
    }

    /// <summary>
    /// Vector3.Angle is unsigned from 0 to 180; the sign comes from whether the cross product of
    /// from and to points along the axis, and parallel vectors give Mathf.Sign(0), which is 1.
    /// </summary>
    float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
    {
        float angle = Vector3.Angle(from, to);
        return angle *  Mathf.Sign(Vector3.Dot(axis, Vector3.Cross(from, to)));
    }

    void Start()
    {
        ResetParticlePos();
    }

    void Update()
    {
        if (!ManualExecution)
            Execute();
	}
}
