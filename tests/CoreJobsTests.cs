/*
 * Checks five small components in the simulated scene, each by building objects through Make or a
 * prefab, then instantiating or stepping the engine and asserting on names, active flags or
 * rotations. BloodBondSR renames a spawned object and its collider-bearing children at once, and
 * HuntDollarSR after a delay. ComponentActivateRandomRuntime keeps or disables objects by a roll,
 * CustomWaggleJoint swings a hinge graphic, and DecalLayFlat flattens a rotation.
 */
using UnityEngine;
using Xunit;

public class CoreJobsTests : SceneTest
{
    [Fact]
    public void BloodBondSR_renames_object_and_collider_objects_on_awake()
    {
        // The collider child is inactive yet still renamed, the plain child keeps its name and the
        // prefab stays Pickup, so the rename touches only the spawned copy.
        var prefab = EngineHost.Prefab("Pickup");
        var inner = Make("Inner", default, prefab.transform);
        inner.AddComponent<BoxCollider>();
        inner.SetActive(false);
        var plain = Make("Plain", default, prefab.transform);
        prefab.AddComponent<BloodBondSR>();

        var spawned = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);

        Assert.Equal("Ammo_69_CashMoney_D100(Clone)", spawned.name);
        Assert.Equal("Ammo_69_CashMoney_D100(Clone)", spawned.transform.GetChild(0).name);
        Assert.Equal("Plain", spawned.transform.GetChild(1).name);
        Assert.Equal("Pickup", prefab.name);
    }

    [Fact]
    public void HuntDollarSR_renames_after_three_seconds_unless_deactivated_first()
    {
        var a = Make("A");
        Make("Col", default, a.transform).AddComponent<SphereCollider>();
        a.AddComponent<HuntDollarSR>();
        var b = Make("B");
        b.AddComponent<HuntDollarSR>();

        // 2.9 s is short of the three seconds. Deactivating b then cancels its rename for good,
        // since re-enabling it and running 4 s more leaves it named B.
        EngineHost.Run(2.9f);
        Assert.Equal("A", a.name);
        b.SetActive(false);
        EngineHost.Run(0.2f);

        Assert.Equal("CharcoalBriquette(Clone)", a.name);
        Assert.Equal("CharcoalBriquette(Clone)", a.transform.GetChild(0).name);
        b.SetActive(true);
        EngineHost.Run(4f);
        Assert.Equal("B", b.name);
    }

    [Fact]
    public void ComponentActivateRandomRuntime_group_shares_one_roll()
    {
        for (int seed = 0; seed < 20; seed++)
        {
            // Twenty reseeded runs. Low's window starts at 0 and High's at 0.5, each half wide, so
            // one shared roll must enable exactly one of them; Always, at Probability 1, must stay
            // on whatever the roll.
            EngineHost.Reset(seed);
            var prefab = EngineHost.Prefab("Variants");
            var low = Make("Low", default, prefab.transform).AddComponent<ComponentActivateRandomRuntime>();
            low.Group = 1; low.SelectionStart = 0f; low.Probability = 0.5f;
            var high = Make("High", default, prefab.transform).AddComponent<ComponentActivateRandomRuntime>();
            high.Group = 1; high.SelectionStart = 0.5f; high.Probability = 0.5f;
            var always = Make("Always", default, prefab.transform).AddComponent<ComponentActivateRandomRuntime>();
            always.Group = 1; always.SelectionStart = 0.9f; always.Probability = 1f;

            var root = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).transform;

            bool lowOn = root.GetChild(0).gameObject.activeSelf, highOn = root.GetChild(1).gameObject.activeSelf;
            Assert.True(lowOn ^ highOn, $"seed {seed}: exactly one of a split group");
            Assert.True(root.GetChild(2).gameObject.activeSelf);
        }
    }

    [Fact]
    public void ComponentActivateRandomRuntime_ungrouped_rolls_against_probability()
    {
        var prefab = EngineHost.Prefab("Maybe");
        prefab.AddComponent<ComponentActivateRandomRuntime>().Probability = 0.25f;
        int kept = 0;
        // 200 spawns at 0.25 expect about 50 kept; accepting 25 to 75 leaves room for chance.
        for (int i = 0; i < 200; i++)
            if (Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).activeSelf) kept++;
        Assert.InRange(kept, 25, 75);
    }

    private static CustomWaggleJoint Waggle(Transform graphic)
    {
        // The joint sits on its own pivot object and drives a separate graphic, swinging it about
        // the right axis away from forward.
        var joint = Make("Pivot").AddComponent<CustomWaggleJoint>();
        joint.waggleAxis = Vector3.forward;
        joint.rotationAxis = Vector3.right;
        joint.hingeGraphic = graphic;
        return joint;
    }

    [Fact]
    public void CustomWaggleJoint_swings_down_and_stops_at_its_angle_limit()
    {
        var graphic = Make("Flap").transform;
        var joint = Waggle(graphic);
        joint.angleLimitLeft = 30f;

        // One step moves the flap partway, and zero-length steps must not move it. After 2 s it
        // rests at the 30° limit, pointing down and turned only about the right axis.
        EngineHost.Step();
        float early = Vector3.Angle(Vector3.forward, graphic.forward);
        EngineHost.Step(0f);
        EngineHost.Step(0f);
        Assert.Equal(early, Vector3.Angle(Vector3.forward, graphic.forward), 3);
        EngineHost.Run(2f);

        Assert.InRange(early, 0.01f, 29f);
        Assert.True(graphic.forward.y < 0f);
        Assert.InRange(Vector3.Angle(Vector3.forward, graphic.forward), 29.5f, 30.5f);
        Assert.InRange(Vector3.Dot(graphic.forward, Vector3.right), -0.001f, 0.001f);
    }

    [Fact]
    public void CustomWaggleJoint_with_manual_execution_moves_only_on_execute()
    {
        var graphic = Make("Flap").transform;
        var joint = Waggle(graphic);
        joint.ManualExecution = true;

        // With ManualExecution set, engine steps leave the flap alone and only Execute moves it.
        EngineHost.Run(0.5f);
        Assert.Equal(Vector3.forward, graphic.forward);
        joint.Execute();
        Assert.True(graphic.forward.y < 0f);
    }

    [Fact]
    public void DecalLayFlat_keeps_only_yaw_and_lies_flat()
    {
        var decal = Make("Decal");
        decal.transform.rotation = Quaternion.Euler(30f, 70f, 20f);
        decal.AddComponent<DecalLayFlat>();

        // Euler(30, 70, 20) must become Euler(90, 70, 0): the 70 yaw stays, pitch becomes 90 and
        // roll is dropped, on AddComponent alone with no step.
        Assert.True(Quaternion.Angle(Quaternion.Euler(90f, 70f, 0f), decal.transform.rotation) < 0.1f);
    }
}
