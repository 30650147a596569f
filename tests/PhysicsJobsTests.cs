/*
 * Runs three physics-driven components in a scene and checks their motion. A GunStockLace trails
 * behind its moving stock within an angle limit and is stopped by a wall on its collision mask.
 * RandomSpinOnSpawn yaws a body at random and gives it a spin, leaving objects without a Rigidbody
 * untouched. A coordinator mirrors its parent emitter's motion and collisions. Each case steps the
 * engine and inspects transforms, body velocities or particles.
 */
using UnityEngine;
using Xunit;

public class PhysicsJobsTests : SceneTest
{
    [Fact]
    public void GunStockLace_swings_as_the_stock_moves_within_its_limit_and_not_through_a_wall()
    {
        var free = Make("FreeStock").AddComponent<GunStockLace>();
        var walled = Make("WalledStock", new Vector3(10f, 0f, 0f)).AddComponent<GunStockLace>();
        var tilted = Make("TiltedStock", new Vector3(-10f, 0f, 0f)).AddComponent<GunStockLace>();
        tilted.transform.rotation = Quaternion.Euler(0f, 0f, 30f);
        tilted.maxDeviationAngle = 20f;
        free.collisionMask = walled.collisionMask = 1 << 19;
        var wall = Make("Wall", new Vector3(9.7f, -0.5f, 0f));
        wall.layer = 19;
        wall.AddComponent<BoxCollider>().size = new Vector3(0.2f, 2f, 10f);

        float freeMin = 0f, walledMin = 0f, maxAngle = 0f, sideways = 0f;
        EngineHost.Step();
        for (int i = 0; i < 50; i++)
        {
            // The free stock, the walled stock and the wall all move 0.04 per step in x, which is
            // 2 units per second over 50 steps. The wall therefore stays at the same spot behind
            // its stock. The tip offset is -up.x × length, so trailing reads as negative.
            foreach (var moved in new[] { free.transform, walled.transform, wall.transform }) moved.position += new Vector3(2f * 0.02f, 0f, 0f);
            EngineHost.Step();
            freeMin = Mathf.Min(freeMin, -free.transform.up.x * free.length);
            walledMin = Mathf.Min(walledMin, -walled.transform.up.x * walled.length);
            sideways = Mathf.Max(sideways, Mathf.Abs(free.transform.up.z));
            maxAngle = Mathf.Max(maxAngle, Vector3.Angle(Vector3.down, -free.transform.up));
        }

        Assert.True(freeMin < -0.3f, $"free lace tip trailed to x {freeMin}");
        Assert.True(sideways < 1e-3f, $"free lace swung sideways by {sideways}");
        // The wall's near face sits 0.2 behind the stock, so the walled tip must stay above -0.24.
        // The free tip reaches past -0.3. The largest swing of the free lace must stay between 40°
        // and 45.01°.
        Assert.True(walledMin > -0.24f, $"walled lace tip reached x {walledMin}");
        Assert.True(maxAngle > 40f && maxAngle < 45.01f, $"max angle {maxAngle}");
        // The tilted lace starts 30° off vertical with a 20° limit. It is expected 10° from
        // straight down after the steps.
        Assert.Equal(10f, Vector3.Angle(Vector3.down, -tilted.transform.up), 1);
    }

    [Fact]
    public void RandomSpinOnSpawn_gives_a_body_a_random_yaw_and_a_spin_impulse()
    {
        var go = Make("Casing");
        var rb = go.AddComponent<Rigidbody>();
        rb.useGravity = false;
        rb.mass = 0.5f;
        var spin = go.AddComponent<RandomSpinOnSpawn>();
        spin.torqueAxis = new Vector3(0f, 0f, 3f);
        var still = Make("NoBody");
        still.AddComponent<RandomSpinOnSpawn>();

        EngineHost.Step();

        Near(new Vector3(0f, 0f, 1f), rb.angularVelocity);
        // This undoes one 0.02 s step of spin at 1 rad/s about z, leaving only the random yaw.
        // After that, x and z must be near zero and y must be non-zero.
        Quaternion yawOnly = Quaternion.Inverse(Quaternion.AngleAxis(1f * 0.02f * Mathf.Rad2Deg, Vector3.forward)) * go.transform.rotation;
        Vector3 e = yawOnly.eulerAngles;
        Assert.True(Mathf.Min(e.x, 360f - e.x) < 0.01f && Mathf.Min(e.z, 360f - e.z) < 0.01f && e.y > 0.01f, e.ToString());
        // An object with this component but no Rigidbody stays unrotated.
        Assert.Equal(Quaternion.identity, still.transform.rotation);
    }

    [Fact]
    public void ParticleAffectorCoordinator_parent_collides_mirrors_a_parent_falling_toward_ground()
    {
        var parent = Make("Parent").QuietSystem();
        var prefab = EngineHost.Prefab("Child");
        prefab.QuietSystem();
        var c = prefab.AddComponent<ParticleAffectorCoordinator>();
        c.ParentFramePs = parent;
        // Because ParentAlignAxis is up, the child's upward cone speed of 2 follows the parent's
        // velocity. A parent falling at 5 therefore gives the child a y velocity of -2.
        c.ParentAlignAxis = Vector3.up;
        c.ParentCollides = true;
        c.ConeEntries = new[] { new ParticleAffectorCoordinator.ConeEntry { Axis = Vector3.up, SpeedMin = 2f, SpeedMax = 2f } };
        var child = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).GetComponent<ParticleSystem>();

        parent.Put(Vector3.zero, new Vector3(0f, -5f, 0f));
        child.Put(Vector3.zero, Vector3.zero);
        EngineHost.Step();
        Assert.Equal(-2f, child.Particles()[0].velocity.y, 3);

        // Once a ground collider lies below the parent, the next child is expected at +2 in y, as
        // though the parent's fall were mirrored off the ground.
        Make("Ground", new Vector3(0f, -3f, 0f)).AddComponent<BoxCollider>().size = new Vector3(10f, 0.2f, 10f);
        parent.Put(Vector3.zero, new Vector3(0f, -5f, 0f));
        child.Put(Vector3.zero, Vector3.zero);
        EngineHost.Step();
        Assert.Equal(2f, child.Particles()[1].velocity.y, 3);
    }
}
