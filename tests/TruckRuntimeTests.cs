/*
 * Checks the truck at run time: drum spin and spin-down, lamp glow, lights, gauge needles and
 * exhaust, handling values set at spawn, speed-based steering, driving assists, braking against a
 * roll, roll recovery, the remote-truck case and the cab camera. Each test reads the truck's child
 * parts by name, drives the host with Act, and measures speed from the rigidbody's velocity. Tests
 * that zoom the camera set the static EntityVehicle.cameraDistScale back to 1 in finally.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class TruckRuntimeTests
{
    private static Renderer[] Renderers(Host host) => host.Truck.GetComponentsInChildren<Renderer>(true);
    private static Transform Part(Host host, string name) => host.Truck.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
    private static Light Light(Host host, string name) => host.Truck.GetComponentsInChildren<Light>(true).First(l => l.name == name);
    private static float Glow(Host host, string material) => Glow(host.Truck, material);
    /// <summary>
    /// Takes the first material of that name across all renderers and reads the red channel of
    /// _EmissionColor.
    /// </summary>
    private static float Glow(Component truck, string material) =>
        truck.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).First(m => m.name == material).GetColor("_EmissionColor").r;
    // A needle's sweep in degrees, about the dash's forward (its z axis).
    private static float Needle(Host host, string name)
    {
        Quaternion q = Part(host, "ri_needle_" + name).localRotation;
        // For a turn about z, q.z = sin(a/2) and q.w = cos(a/2), so 2·atan2 gives a; adding 360
        // then taking % 360 maps -10 to 350.
        return (2f * (float)System.Math.Atan2(q.z, q.w) * Mathf.Rad2Deg + 360f) % 360f;
    }
    private static float Speed(Host host) => host.Truck.vehicleRB.velocity.magnitude;

    [Theory]
    [InlineData("1", 1f)]
    [InlineData("-1", -1f)]
    public void DrumTurnsAtItsRpmInItsDirectionAndStopsInFourAndAHalfSeconds(string sign, float expected)
    {
        using Host host = Game.Start(Game.Class("vehicleDrumSign" + sign, ("selrefenMixerMixSign", sign)));
        Transform drum = Part(host, "wm_mixer_drum");
        host.Act("choose 1");
        host.Act("wait 3.5");
        Quaternion a = drum.localRotation;
        host.Act("wait 0.5");
        Quaternion b = drum.localRotation;
        // 36 degrees in 0.5 s is 72 degrees a second, which is 12 revolutions a minute.
        Assert.InRange(Quaternion.Angle(a, b), 35.5f, 36.5f);
        Quaternion step = b * Quaternion.Inverse(a);
        Vector3 axis = new Vector3(0f, 0.6f, -2.4f).normalized;
        // Multiplying by w makes the sign hold for both q and -q, which give the same rotation, so
        // the sign shows the turn about the drum's axis.
        Assert.Equal(expected, Mathf.Sign(Vector3.Dot(new Vector3(step.x, step.y, step.z), axis) * step.w));

        // After the stop, the drum is still turning between 4.3 and 4.4 s and no longer moves
        // between 4.7 and 5.2 s.
        host.Act("choose 1");
        host.Act("wait 4.3");
        a = drum.localRotation;
        host.Act("wait 0.1");
        Assert.NotEqual(a, drum.localRotation);
        host.Act("wait 0.3");
        a = drum.localRotation;
        host.Act("wait 0.5");
        Assert.Equal(a, drum.localRotation);
    }

    [Fact]
    public void LampsGaugesAndExhaustFollowLightsBrakeReverseAndThrottle()
    {
        using Host host = Game.Start();
        host.Act("seat");
        host.Act("lights on");
        host.Act("wait 1");
        Assert.Equal(0.95f, Glow(host, "BW_WM_LampWhite"), 3);
        Assert.Equal(0.68f, Glow(host, "BW_WM_Lamp_Red"), 3);
        Assert.Equal(0.62f, Glow(host, "BW_WM_IntGauge"), 3);
        Assert.Equal(1.1f, Light(host, "WorkmasterRearGlow").intensity);
        Assert.InRange(Needle(host, "fuel"), 191f, 193f);
        Assert.InRange(Needle(host, "tach"), 75f, 76f);
        Assert.Equal(7f, host.Truck.GetComponentsInChildren<ParticleSystem>(true)[0].EmissionRate);

        // Braking takes the red lamp from 0.68 to full glow and doubles the rear glow light from
        // 1.1 to 2.2.
        host.Act("brake on");
        host.Act("wait 0.1");
        Assert.Equal(1f, Glow(host, "BW_WM_Lamp_Red"), 3);
        Assert.Equal(2.2f, Light(host, "WorkmasterRearGlow").intensity);

        host.Act("brake off");
        host.Act("drive -1");
        host.Act("wait 1");
        Assert.Equal(0.95f, Glow(host, "BW_WM_LampReverse"), 3);
        Assert.True(Light(host, "WorkmasterReverseFlood").enabled);
        Assert.True(Needle(host, "speedo") > 0f);
        Assert.True(Needle(host, "tach") > 194f);
        ParticleSystem exhaust = host.Truck.GetComponentsInChildren<ParticleSystem>(true)[0];
        // Exhaust goes from 7 per second at idle to 37 under throttle, with the start colour's
        // alpha at 0.55.
        Assert.Equal(37f, exhaust.EmissionRate);
        Assert.Equal(0.55f, exhaust.StartColor.a, 3);
    }

    [Fact]
    public void ATruckReloadedUnderTheSameIdLightsItsOwnLampsAndSpinsUpBeforeMixing()
    {
        int id;
        using (Host first = Game.Start())
        {
            id = first.Truck.entityId;
            first.Act("choose 1");
            first.Act("wait 7");
        }
        // The first host's truck is gone; 60 s pass before a new truck is spawned under the same
        // id.
        PlayerLoop.Run(60f);
        SELREFEN.Workmaster.EntitySELREFENWorkmaster back = Host.SpawnTruck(GameManager.Instance.World, Host.TruckClass, id);
        try
        {
            back.IsHeadlightOn = true;
            back.MixerOn = true;
            foreach (string item in new[] { "cement", "gravel", "water" }) back.bag.AddItem(new ItemStack(ItemClass.GetItem(item), 8));
            PlayerLoop.Run(1f);
            Assert.Equal(0.95f, Glow(back, "BW_WM_LampWhite"), 3);
            // After a second, the new truck lights its own lamp, and no concrete comes of the old
            // truck's 7 s of spinning.
            Assert.Equal(0, back.bag.GetItemCount(ItemClass.GetItem("concreteMix")));
        }
        finally
        {
            Object.Destroy(back.gameObject);
        }
    }

    [Fact]
    public void HandlingPropertiesApplyAtPostInitAndSteeringFollowsSpeed()
    {
        using Host host = Game.Start();
        EntityVehicle.Wheel[] wheels = host.Truck.wheels;
        Assert.Equal(1.8f, wheels[0].wheelC.sidewaysFriction.stiffness);
        Assert.Equal(1.5f, wheels[3].wheelC.sidewaysFriction.stiffness);
        Assert.Equal(-0.4f, host.Truck.vehicleRB.centerOfMass.y);
        Assert.Equal(15, wheels[0].wheelC.SubstepsAbove);
        Assert.True(Game.Logged("Entity " + host.Truck.entityId + " handling: steer side 1.80, drive side 1.50, forward 2.00, COM y -0.40, substeps 5/12/15, anti-roll 6000 on 2 axles"));

        // 10 mph is 10 / 2.23694 ≈ 4.47 m/s, at which steerAngleMax is 26.5.
        host.Truck.vehicleRB.velocity = host.Truck.transform.forward * (10f / 2.23694f);
        host.Act("wait 0.02");
        Assert.Equal(26.5f, host.Truck.vehicle.steerAngleMax, 2);
    }

    [Fact]
    public void OddSteeringTextAndUnparsedPropertyAreLeftOut()
    {
        // The steering points go 20 then 10, out of order, so steering by speed is turned off and
        // the angle stays 35; "low" does not parse, so center of mass y stays 0 and is left out of
        // the handling line.
        string odd = Game.Class("vehicleOddHandling", ("selrefenWmSteerAtSpeed", "0:35,20:40,10:8"), ("selrefenWmCenterOfMassY", "low"));
        using Host host = Game.Start(odd);
        host.Truck.vehicleRB.velocity = host.Truck.transform.forward * 9f;
        host.Act("wait 0.02");
        Assert.Equal(35f, host.Truck.vehicle.steerAngleMax);
        Assert.True(Game.Logged("Feature off on truck " + host.Truck.entityId + ": steering by speed"));
        Assert.Equal(0f, host.Truck.vehicleRB.centerOfMass.y);
        Assert.True(Game.Logged("Entity " + host.Truck.entityId + " handling: steer side 1.80, drive side 1.50, forward 2.00, substeps"));
    }

    [Fact]
    public void AssistsTuneTractionAndDriveUpToTheTopSpeedWithTelemetry()
    {
        using Host host = Game.Start();
        host.Act("seat");
        host.Act("drive 1");
        host.Act("wait 12");
        Assert.InRange(Speed(host), 19f, 20.01f);
        // The assists raise solverIterations from the default 6 to 12 and the rear wheel's forward
        // stiffness to 2.2.
        Assert.Equal(12, host.Truck.vehicleRB.solverIterations);
        Assert.Equal(2.2f, host.Truck.wheels[3].wheelC.forwardFriction.stiffness);
        Assert.True(Game.Logged("[SELREFEN Workmaster Telemetry] entity=" + host.Truck.entityId + ", speed="));
        host.Act("drive 1 turbo");
        host.Act("wait 12");
        Assert.InRange(Speed(host), 28f, 29.07f);
    }

    [Fact]
    public void ThrottleAgainstTheRollBrakesWithoutPropulsion()
    {
        using Host host = Game.Start();
        host.Act("seat");
        host.Truck.vehicleRB.velocity = host.Truck.transform.forward * 10f;
        host.Act("drive -1");
        host.Act("wait 0.5");
        // From 10 m/s, throttle against the roll cuts about 3 m/s in 0.5 s, and the red lamp is
        // lit while the reverse flood stays off.
        Assert.InRange(Speed(host), 6.9f, 7.1f);
        Assert.False(Light(host, "WorkmasterReverseFlood").enabled);
        Assert.Equal(1f, Glow(host, "BW_WM_Lamp_Red"), 3);
    }

    [Fact]
    public void LaunchLiftsAStandingTruckToWalkingPaceWithoutGrip()
    {
        using Host host = Game.Start();
        // Raised 3 m, the wheels are out of the ground's reach, so the 1.4 to 1.7 m/s comes
        // without grip.
        host.Truck.transform.position += Vector3.up * 3f;
        host.Act("seat");
        host.Act("drive 1");
        host.Act("wait 1");
        Assert.InRange(Speed(host), 1.4f, 1.7f);
    }

    [Fact]
    public void RollCenteringAndAntiRollBringARolledTruckBack()
    {
        using Host host = Game.Start();
        host.Truck.transform.rotation = Quaternion.AngleAxis(8f, Vector3.forward);
        host.Act("wait 1");
        // After a second, a truck rolled 8 degrees must be back within 4 degrees of upright.
        Assert.True(Vector3.Dot(host.Truck.transform.up, Vector3.up) > (float)System.Math.Cos(4f / Mathf.Rad2Deg));
    }

    [Fact]
    public void RemoteTruckIsLeftAlone()
    {
        using Host host = Game.Start();
        SELREFEN.Workmaster.EntitySELREFENWorkmaster remote = Host.SpawnTruck(GameManager.Instance.World);
        remote.isEntityRemote = true;
        try
        {
            remote.movementInput.moveForward = 1f;
            host.Act("wait 1");
            // A remote truck gets no speed from input and keeps the default 6 solver iterations.
            Assert.Equal(0f, remote.vehicleRB.velocity.magnitude);
            Assert.Equal(6, remote.vehicleRB.solverIterations);
        }
        finally
        {
            Object.Destroy(remote.gameObject);
        }
    }

    private static void AssertCabRestored(Host host)
    {
        Assert.Equal(0.3f, host.Player.playerCamera.nearClipPlane);
        Assert.True(host.Player.emodel.visible);
        Assert.All(Renderers(host).Where(r => r.name.StartsWith("ri_seat_")), r => Assert.True(r.enabled));
    }

    [Fact]
    public void CabCameraZoomedFullyInMovesToTheEyeAndZoomingOutRestores()
    {
        using Host host = Game.Start();
        try
        {
            host.Act("seat");
            host.Act("zoom 0.3");
            // At zoom 0.3, the near clip drops from 0.3 to 0.22, and the player model and seat
            // renderers are hidden.
            Assert.Equal(0.22f, host.Player.playerCamera.nearClipPlane);
            Assert.False(host.Player.emodel.visible);
            Assert.All(Renderers(host).Where(r => r.name.StartsWith("ri_seat_")), r => Assert.False(r.enabled));
            Vector3 eye = host.Player.emodel.HeadBone.position + Vector3.up * 0.05f + host.Truck.ModelTransform.forward * 0.1f;
            Assert.Equal(eye, host.Player.vp_FPCamera.DrivingPosition);
            Assert.Equal(new Vector3(0f, 0f, 0.02f), host.Player.vp_FPCamera.DrivingOffset);

            host.Act("zoom 1");
            AssertCabRestored(host);
        }
        finally
        {
            // cameraDistScale is static, so it goes back to 1 even when an assertion fails, and
            // later tests start unzoomed.
            EntityVehicle.cameraDistScale = 1f;
        }
    }

    [Fact]
    public void LeavingTheSeatInCabViewRestoresTheCab()
    {
        using Host host = Game.Start();
        try
        {
            host.Act("seat");
            host.Act("zoom 0.3");
            host.Act("leave");
            AssertCabRestored(host);
        }
        finally
        {
            EntityVehicle.cameraDistScale = 1f;
        }
    }
}
