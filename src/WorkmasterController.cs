/*
 * Runs per-frame behaviour for every registered Workmaster truck from one persistent controller
 * object. Trucks join a shared static list through Register. FixedUpdate walks that list for
 * locally simulated trucks and applies, in order: the speed-based steering cap, traction floors,
 * direct velocity propulsion, roll centering, anti-roll forces and throttled telemetry. LateUpdate
 * animates the lamps, gauge needles, exhaust and mixer drum, then hands liveries and concrete to
 * other classes. Per-truck state is built lazily and keyed by entityId. Each subsystem catches its
 * own exceptions and switches itself off for the session after one warning.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SELREFEN.Workmaster
{
    /// <summary>
    /// The truck's runtime surface, under one persistent DontDestroyOnLoad controller:
    ///   - the drum: turns while the mixer is on and spins down after it stops;
    ///   - the lamps and gauges: red, amber, white, reverse and gauge emissives, the rear
    ///     glow and reverse flood lights, and eight instrument needles driven from speed,
    ///     rpm, fuel and the engine state;
    ///   - the engine smoke: the exhaust particle emission follows engine state and throttle;
    ///   - handling: steering by speed, per-truck friction stiffness, centre of mass height,
    ///     wheel substeps and anti-roll read from vehicles.xml properties, plus the standalone
    ///     traction tune, propulsion, roll centering and telemetry.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class WorkmasterController : MonoBehaviour
    {
        /// <summary>
        /// EnsureCreated looks up an existing controller object by this exact name before creating
        /// a new one.
        /// </summary>
        private const string ControllerName = "SELREFENWorkmasterController";
        /// <summary>
        /// The cached component. The static LogTelemetry also reaches the instance-level drum
        /// dictionary through it.
        /// </summary>
        private static WorkmasterController instance;

        /// <summary>
        /// Idempotent: it returns at once when an instance is cached. Otherwise it adopts a scene
        /// object with the controller name, but only if that object carries the component. Failing
        /// both, it creates a new root marked DontDestroyOnLoad so it survives scene loads. If a
        /// same-named object exists without the component, a second object with that name is
        /// created.
        /// </summary>
        internal static void EnsureCreated()
        {
            if (instance != null)
            {
                return;
            }
            var existing = GameObject.Find(ControllerName);
            if (existing != null)
            {
                instance = existing.GetComponent<WorkmasterController>();
                if (instance != null)
                {
                    return;
                }
            }
            var root = new GameObject(ControllerName);
            DontDestroyOnLoad(root);
            instance = root.AddComponent<WorkmasterController>();
        }

        /// <summary>
        /// Null and duplicate trucks are ignored; the Contains check is a linear scan of the list.
        /// Nothing here ever removes a truck, because Prune drops entries once Unity reports them
        /// destroyed.
        /// </summary>
        internal static void Register(EntitySELREFENWorkmaster truck)
        {
            if (truck != null && !registered.Contains(truck))
            {
                registered.Add(truck);
            }
        }

        /// <summary>
        /// Walks backwards so that RemoveAt never shifts an entry that is still to be visited. The
        /// == null test uses Unity's overloaded equality, so destroyed components count as null as
        /// well as true nulls.
        /// </summary>
        private static void Prune()
        {
            for (int i = registered.Count - 1; i >= 0; i--)
            {
                if (registered[i] == null)
                {
                    registered.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Returns the first truck in registration order that is active and has a locally attached
        /// player. With several such trucks, the earliest registered wins. Returns null when none
        /// qualify.
        /// </summary>
        internal static EntitySELREFENWorkmaster LocallyDrivenWorkmaster()
        {
            for (int i = 0; i < registered.Count; i++)
            {
                EntitySELREFENWorkmaster truck = registered[i];
                if (truck != null && truck.gameObject.activeInHierarchy && truck.GetAttachedPlayerLocal() != null)
                {
                    return truck;
                }
            }
            return null;
        }

        // ------------------------------------------------------------------
        // Mixer state.
        // ------------------------------------------------------------------
        private const string DrumName = "wm_mixer_drum";
        /// <summary>
        /// The drum turns about the direction from the drum transform to this marker transform; see
        /// BindDrum.
        /// </summary>
        private const string DrumAxisName = "wm_mixer_drumaxis";
        /// <summary>
        /// These vehicle properties override the defaults. A sign value of zero or above gives +1
        /// and any negative value gives -1; see BindDrum.
        /// </summary>
        private const string PropMixerRpm = "selrefenMixerRpm";
        private const string PropMixerSign = "selrefenMixerMixSign";
        private const float DefaultMixerRpm = 12f;
        /// <summary>
        /// Spin-up rate is target rpm divided by this value. With the default 12 rpm that is 4 rpm
        /// per second, so the drum reaches 12 rpm from rest in 3 s.
        /// </summary>
        private const float SpinUpSeconds = 3f;     // stop -> target rpm
        private const float SpinDownSeconds = 4.5f; // current rpm -> stop

        /// <summary>
        /// Drum bindings keyed by entityId. This is an instance field, so it is reached through the
        /// controller object, never statically.
        /// </summary>
        private readonly Dictionary<int, DrumState> drums = new Dictionary<int, DrumState>();
        /// <summary>
        /// Set once after any exception in UpdateDrum. It then stops drum animation for every truck
        /// for the rest of the controller's life.
        /// </summary>
        private bool drumsDisabled;

        /// <summary>Worst Time.unscaledDeltaTime since the telemetry last read it.
        /// Reset at every telemetry line.</summary>
        internal static float WorstFrame;

        /// <summary>
        /// Any mode value other than ModeAsphalt reads as concrete.
        /// </summary>
        internal static string ModeName(byte mode)
        {
            return mode == EntitySELREFENWorkmaster.ModeAsphalt ? "asphalt" : "concrete";
        }

        /// <summary>
        /// Changes the mixer state and notifies MixerNet, but only when the request differs from
        /// the current state. When switching off, the mode is neither compared nor written, so
        /// MixerMode keeps its last value. For example, asking an already-stopped mixer to stop in
        /// a different mode returns without any change or message.
        /// </summary>
        internal static void SetMixer(EntitySELREFENWorkmaster truck, bool on, byte mode, string from)
        {
            if (truck == null || (truck.MixerOn == on && (!on || truck.MixerMode == mode)))
            {
                return;
            }
            truck.MixerOn = on;
            if (on)
            {
                truck.MixerMode = mode;
            }
            Debug.Log("[SELREFEN Workmaster] Mixer " + (on ? "STARTED (" + ModeName(mode) + ")" : "STOPPED")
                + " on entity " + truck.entityId + " from " + from);
            MixerNet.Changed(truck, truck.MixerOn, truck.MixerMode);
        }

        /// <summary>
        /// Writes both on and mode whenever either differs, even while off, and only logs. Unlike
        /// SetMixer, it does not call MixerNet.Changed.
        /// </summary>
        internal static void ApplyMixerState(EntitySELREFENWorkmaster truck, bool on, byte mode)
        {
            if (truck == null || (truck.MixerOn == on && truck.MixerMode == mode))
            {
                return;
            }
            truck.MixerOn = on;
            truck.MixerMode = mode;
            Debug.Log("[SELREFEN Workmaster] Mixer " + (on ? "STARTED (" + ModeName(mode) + ")" : "STOPPED")
                + " on entity " + truck.entityId + " (the host)");
        }

        /// <summary>
        /// Per-truck drum binding and spin state. Rest is the local rotation captured at bind time.
        /// Each frame the rotation is rebuilt from Rest and Angle rather than accumulated, so no
        /// rounding error builds up. Missing marks a failed bind so the search is not repeated
        /// every frame. DownRate is fixed at the moment the mixer switches.
        /// </summary>
        private sealed class DrumState
        {
            internal Transform Drum;
            internal Quaternion Rest;
            internal Vector3 AxisInParent;
            internal float Rpm;
            internal float TargetRpm;
            internal float Sign;
            internal float Angle;
            internal bool Missing;
            internal bool LastOn;
            internal float DownRate;
        }

        // ------------------------------------------------------------------
        // Handling (vehicles.xml selrefenWm* properties) and the standalone driving profile.
        // ------------------------------------------------------------------
        private const string PropSteerSide = "selrefenWmSteerSideStiffness";
        /// <summary>
        /// The three stiffness properties are applied per wheel in ApplyHandling. The steer value
        /// goes to wheels that have a steerT, and the drive value to the others.
        /// </summary>
        private const string PropDriveSide = "selrefenWmDriveSideStiffness";
        private const string PropForward = "selrefenWmForwardStiffness";
        private const string PropComY = "selrefenWmCenterOfMassY";
        /// <summary>
        /// Expected as "threshold,stepsBelow,stepsAbove", for example "5,12,15". Any other shape is
        /// ignored.
        /// </summary>
        private const string PropSubsteps = "selrefenWmSubsteps";
        private const string PropAntiRoll = "selrefenWmAntiRoll";
        /// <summary>
        /// Read as comma-separated mph:degrees pairs with strictly rising mph, for example
        /// "0:40,20:25,40:12".
        /// </summary>
        private const string PropSteerAtSpeed = "selrefenWmSteerAtSpeed";
        /// <summary>
        /// Static and shared by all trucks: one exception while applying the steering curve turns
        /// the feature off for every truck.
        /// </summary>
        private static bool speedSteerOff;

        /// <summary>
        /// These four are floors applied with Mathf.Max in ApplyStandaloneTuning. Stiffer values
        /// set by vehicles.xml survive; softer ones are raised to these.
        /// </summary>
        private const float DriveForwardStiffness = 2.2f;
        private const float DriveSidewaysStiffness = 1.4f;
        private const float SteerSidewaysStiffness = 1.7f;
        private const float SteerForwardStiffness = 1.6f;
        /// <summary>
        /// Accelerations in m/s² that ApplyStandalonePropulsion turns into a velocity change each
        /// physics tick.
        /// </summary>
        private const float NormalForwardAcceleration = 3.4f;
        private const float TurboForwardAcceleration = 4.6f;
        private const float NormalReverseAcceleration = 2.4f;
        private const float TurboReverseAcceleration = 3f;
        /// <summary>
        /// Top speeds in m/s. At 2.23694 mph per m/s, 20 m/s is about 44.7 mph and 29.06 m/s is
        /// about 65 mph.
        /// </summary>
        private const float NormalForwardSpeed = 20f;
        private const float TurboForwardSpeed = 29.06f;
        private const float NormalReverseSpeed = 6f;
        private const float TurboReverseSpeed = 8f;
        /// <summary>
        /// Propulsion fades linearly to zero over the last 3 m/s below top speed.
        /// </summary>
        private const float PropulsionSpeedTaperRange = 3f;
        /// <summary>
        /// Launch assist: while below LaunchFullStrengthUntilSpeed, a minimum velocity target ramps
        /// from 0 to the engagement speed over LaunchEngagementSeconds. The per-tick correction
        /// toward that target is capped by MaximumLaunchVelocityCorrectionPerTick.
        /// </summary>
        private const float ForwardLaunchEngagementSpeed = 1.5f;
        private const float ReverseLaunchEngagementSpeed = 1f;
        private const float LaunchEngagementSeconds = 0.65f;
        private const float LaunchFullStrengthUntilSpeed = 2f;
        private const float MaximumLaunchVelocityCorrectionPerTick = 0.18f;
        /// <summary>
        /// Propulsion is scaled between 0.55 and 1 by the fraction of driven wheels on the ground,
        /// and drops to 0.15 when none are grounded.
        /// </summary>
        private const float MinimumGroundedTractionFactor = 0.55f;
        private const float UngroundedFallbackTractionFactor = 0.15f;
        /// <summary>
        /// Roll centering is skipped while roll stays within 0.5 degrees and the roll rate within
        /// 0.03 rad/s.
        /// </summary>
        private const float RollCenteringAngleDeadband = 0.5f;
        private const float RollCenteringRateDeadband = 0.03f;
        private const float RollSpring = 14f;
        private const float RollDamper = 6.5f;
        private const float MaximumRollAcceleration = 8f;
        /// <summary>
        /// Telemetry lines come every second while the truck is active and every ten seconds while
        /// idle.
        /// </summary>
        private const float TelemetryIntervalSeconds = 1f;
        private const float IdleTelemetryIntervalSeconds = 10f;
        /// <summary>
        /// Set once after any exception in FixedUpdate. It then stops all driving assists for every
        /// truck.
        /// </summary>
        private bool physicsDisabled;

        /// <summary>
        /// All three collections are static and keyed or filled per truck. speedSteer also caches a
        /// null curve, so a truck whose property is missing or malformed is not parsed again.
        /// handling entries are replaced whenever ApplyHandling runs.
        /// </summary>
        private static readonly Dictionary<int, SpeedSteer> speedSteer = new Dictionary<int, SpeedSteer>();
        private static readonly Dictionary<int, HandlingState> handling = new Dictionary<int, HandlingState>();
        private static readonly List<EntitySELREFENWorkmaster> registered = new List<EntitySELREFENWorkmaster>();

        /// <summary>
        /// Mph and Deg are parallel arrays, and Mph rises strictly. Base is the vehicle's
        /// steerAngleMax at parse time and acts as a ceiling on every point.
        /// </summary>
        private sealed class SpeedSteer
        {
            internal float[] Mph;
            internal float[] Deg;
            internal float Base;
        }

        /// <summary>
        /// Truck lets callers check that the entry still belongs to the same truck object. The
        /// Last* fields are snapshots written during propulsion and roll centering and read by
        /// LogTelemetry.
        /// </summary>
        private sealed class HandlingState
        {
            internal EntitySELREFENWorkmaster Truck;
            internal float AntiRoll;
            internal WheelCollider[][] Axles;
            internal bool TuningLogged;
            internal int DrivenWheelCount;
            internal int PropulsionIntentSign;
            internal float PropulsionIntentStartedAt;
            internal float NextTelemetryAt;
            internal float LastThrottle;
            internal bool LastTurbo;
            internal bool LastServiceBrake;
            internal float LastAppliedAcceleration;
            internal int LastGroundedDrivenWheels;
            internal float LastRollDegrees;
        }

        /// <summary>
        /// Caps the vehicle's maximum steer angle by linear interpolation over the mph curve. Below
        /// the first point it holds the first degree value, and beyond the last point it holds the
        /// last. Example with curve "0:40,20:25,40:12" and Base 35: at 10 mph, t = 0.5, the
        /// interpolated value is 32.5 and the cap is min(35, 32.5) = 32.5; at 60 mph the cap is 12.
        /// </summary>
        private static void ApplySpeedSteering(EntitySELREFENWorkmaster truck)
        {
            if (speedSteerOff || truck == null || truck.vehicle == null || truck.vehicleRB == null)
            {
                return;
            }
            try
            {
                SpeedSteer curve;
                // The parse result is cached even when it is null, so a missing property costs one
                // lookup per tick.
                if (!speedSteer.TryGetValue(truck.entityId, out curve))
                {
                    curve = ReadSpeedSteer(truck);
                    speedSteer[truck.entityId] = curve;
                }
                if (curve == null)
                {
                    return;
                }
                // Vertical velocity is dropped so that climbing or falling does not change the
                // cap. 2.23694 converts m/s to mph.
                float mph = Vector3.ProjectOnPlane(truck.vehicleRB.velocity, Vector3.up).magnitude * 2.23694f;
                // This is the result whenever mph exceeds every curve point.
                float deg = curve.Deg[curve.Deg.Length - 1];
                if (mph <= curve.Mph[0])
                {
                    deg = curve.Deg[0];
                }
                else
                {
                    for (int i = 1; i < curve.Mph.Length; i++)
                    {
                        if (mph <= curve.Mph[i])
                        {
                            // The divisor is never zero because ReadSpeedSteer rejects mph values
                            // that do not rise.
                            float t = (mph - curve.Mph[i - 1]) / (curve.Mph[i] - curve.Mph[i - 1]);
                            deg = Mathf.Lerp(curve.Deg[i - 1], curve.Deg[i], t);
                            break;
                        }
                    }
                }
                // Mathf.Min means the curve can only lower the cap. Base was captured on the first
                // read, so writing steerAngleMax here never feeds back into Base.
                truck.vehicle.steerAngleMax = Mathf.Min(curve.Base, deg);
            }
            catch (Exception e)
            {
                speedSteerOff = true;
                Debug.LogWarning("[SELREFEN Workmaster] Feature off: steering by speed (" + e.GetType().Name + ": " + e.Message + ").");
            }
        }

        /// <summary>
        /// Returns null in these cases: the property is absent, any pair is malformed, mph does not
        /// rise strictly, or there are fewer than two points. Only the malformed and non-rising
        /// cases log a warning. Parsing uses the invariant culture, so "12.5" reads the same on
        /// every system locale.
        /// </summary>
        private static SpeedSteer ReadSpeedSteer(EntitySELREFENWorkmaster truck)
        {
            string text = truck.vehicle.Properties != null ? truck.vehicle.Properties.GetString(PropSteerAtSpeed) : null;
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            List<float> mphs = new List<float>();
            List<float> degs = new List<float>();
            CultureInfo inv = CultureInfo.InvariantCulture;
            // A trailing comma yields an empty segment whose split has one part, so that alone
            // rejects the whole curve.
            foreach (string pair in text.Split(','))
            {
                string[] parts = pair.Trim().Split(':');
                float mph;
                float deg;
                if (parts.Length != 2
                    || !float.TryParse(parts[0], NumberStyles.Float, inv, out mph)
                    || !float.TryParse(parts[1], NumberStyles.Float, inv, out deg)
                    || (mphs.Count > 0 && mph <= mphs[mphs.Count - 1]))
                {
                    Debug.LogWarning("[SELREFEN Workmaster] Feature off on truck " + truck.entityId + ": steering by speed ('"
                        + text + "' does not read as rising mph:degrees pairs).");
                    return null;
                }
                mphs.Add(mph);
                degs.Add(deg);
            }
            // A single valid pair cannot be interpolated, so it is dropped without a warning.
            if (mphs.Count < 2)
            {
                return null;
            }
            SpeedSteer curve = new SpeedSteer { Mph = mphs.ToArray(), Deg = degs.ToArray(), Base = truck.vehicle.steerAngleMax };
            List<string> points = new List<string>();
            for (int i = 0; i < curve.Mph.Length; i++)
            {
                // The log shows each point after the Base cap, which is the value actually
                // applied.
                points.Add(Mathf.Min(curve.Base, curve.Deg[i]).ToString("0.#", inv) + " deg at " + curve.Mph[i].ToString("0", inv) + " mph");
            }
            Debug.Log("[SELREFEN Workmaster] Steering by speed on truck " + truck.entityId + ": " + string.Join(", ", points.ToArray())
                + " and beyond (the block's own most " + curve.Base.ToString("0.#", inv) + " deg).");
            return curve;
        }

        /// <summary>
        /// Returns false, with value set to 0, when the properties are null, the entry is empty, or
        /// the text does not parse as an invariant-culture float. "1.5" parses; "1,5" does not.
        /// </summary>
        private static bool TryProp(DynamicProperties props, string name, out float value)
        {
            value = 0f;
            if (props == null)
            {
                return false;
            }
            string text = props.GetString(name);
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Applies the optional vehicles.xml handling overrides for one truck: wheel friction
        /// stiffness, centre of mass height, wheel substeps and anti-roll. It then stores a fresh
        /// HandlingState, which resets propulsion intent, telemetry timing and the tuning log flag.
        /// An exception stops the remaining steps but leaves the earlier ones applied.
        /// </summary>
        internal static void ApplyHandling(EntitySELREFENWorkmaster truck)
        {
            try
            {
                if (truck == null || truck.vehicle == null || truck.vehicleRB == null || truck.wheels == null)
                {
                    return;
                }
                DynamicProperties props = truck.vehicle.Properties;
                List<string> applied = new List<string>();
                float steerSide;
                float driveSide;
                float forward;
                bool hasSteerSide = TryProp(props, PropSteerSide, out steerSide);
                bool hasDriveSide = TryProp(props, PropDriveSide, out driveSide);
                bool hasForward = TryProp(props, PropForward, out forward);
                for (int i = 0; i < truck.wheels.Length; i++)
                {
                    EntityVehicle.Wheel wheel = truck.wheels[i];
                    if (wheel == null || wheel.wheelC == null)
                    {
                        continue;
                    }
                    // A wheel counts as steering here when it has a steer transform.
                    // ApplyStandaloneTuning instead classifies wheels by index.
                    bool steers = wheel.steerT != null;
                    if ((steers && hasSteerSide) || (!steers && hasDriveSide))
                    {
                        float stiffness = steers ? steerSide : driveSide;
                        wheel.sideStiffnessBase = stiffness;
                        // WheelFrictionCurve is a struct returned by value. It must be copied out,
                        // changed and assigned back. The same curve and base are also stored on
                        // the Wheel object.
                        WheelFrictionCurve side = wheel.wheelC.sidewaysFriction;
                        side.stiffness = stiffness;
                        wheel.wheelC.sidewaysFriction = side;
                        wheel.sideFriction = side;
                    }
                    if (hasForward)
                    {
                        wheel.forwardStiffnessBase = forward;
                        WheelFrictionCurve fwd = wheel.wheelC.forwardFriction;
                        fwd.stiffness = forward;
                        wheel.wheelC.forwardFriction = fwd;
                        wheel.forwardFriction = fwd;
                    }
                }
                if (hasSteerSide)
                {
                    applied.Add("steer side " + steerSide.ToString("0.00"));
                }
                if (hasDriveSide)
                {
                    applied.Add("drive side " + driveSide.ToString("0.00"));
                }
                if (hasForward)
                {
                    applied.Add("forward " + forward.ToString("0.00"));
                }
                float comY;
                if (TryProp(props, PropComY, out comY))
                {
                    Vector3 com = truck.vehicleRB.centerOfMass;
                    // Only the height changes; x and z are kept. Assigning centerOfMass stops
                    // Unity from recomputing it automatically from the colliders.
                    truck.vehicleRB.centerOfMass = new Vector3(com.x, comY, com.z);
                    applied.Add("COM y " + comY.ToString("0.00"));
                }
                string substeps = props == null ? null : props.GetString(PropSubsteps);
                // ConfigureVehicleSubsteps affects every WheelCollider on the same rigidbody, so
                // calling it on the first wheel covers them all.
                if (!string.IsNullOrEmpty(substeps) && truck.wheels.Length != 0 && truck.wheels[0].wheelC != null)
                {
                    string[] parts = substeps.Split(',');
                    float speedThreshold;
                    int stepsBelow;
                    int stepsAbove;
                    if (parts.Length == 3
                        && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out speedThreshold)
                        && int.TryParse(parts[1], out stepsBelow)
                        && int.TryParse(parts[2], out stepsAbove))
                    {
                        truck.wheels[0].wheelC.ConfigureVehicleSubsteps(speedThreshold, stepsBelow, stepsAbove);
                        applied.Add("substeps " + speedThreshold.ToString("0.#") + "/" + stepsBelow + "/" + stepsAbove);
                    }
                }
                // Anti-roll stays at 0 with no axles unless a positive value is configured, and
                // ApplyAntiRoll then does nothing.
                HandlingState state = new HandlingState { Truck = truck };
                float antiRoll;
                if (TryProp(props, PropAntiRoll, out antiRoll) && antiRoll > 0f)
                {
                    state.AntiRoll = antiRoll;
                    state.Axles = PairAxles(truck);
                    applied.Add("anti-roll " + antiRoll.ToString("0") + " on " + state.Axles.Length + " axles");
                }
                handling[truck.entityId] = state;
                Debug.Log("[SELREFEN Workmaster] Entity " + truck.entityId + " handling: "
                    + (applied.Count == 0 ? "vehicles.xml carries no selrefenWm* properties, stock values kept" : string.Join(", ", applied.ToArray())));
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SELREFEN Workmaster] Handling tune skipped after " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Pairs wheel colliders into axles. Two wheels pair when their body-local z positions
        /// differ by less than 5 cm and their x positions have opposite signs. Each pair is ordered
        /// with the smaller x first. Matching is greedy in GetComponentsInChildren order. A wheel
        /// with no partner is left out; for example, wheels at x = -1 and x = 1 with z = 2.00 and
        /// 2.02 pair, while a lone wheel at z = -3 is skipped. Mathf.Sign returns +1 for 0, so a
        /// centred wheel pairs only with a negative-x wheel.
        /// </summary>
        private static WheelCollider[][] PairAxles(EntitySELREFENWorkmaster truck)
        {
            List<WheelCollider[]> axles = new List<WheelCollider[]>();
            HashSet<WheelCollider> used = new HashSet<WheelCollider>();
            Transform body = truck.vehicleRB.transform;
            WheelCollider[] all = truck.vehicleRB.GetComponentsInChildren<WheelCollider>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (used.Contains(all[i]))
                {
                    continue;
                }
                Vector3 a = body.InverseTransformPoint(all[i].transform.position);
                for (int k = i + 1; k < all.Length; k++)
                {
                    if (used.Contains(all[k]))
                    {
                        continue;
                    }
                    Vector3 b = body.InverseTransformPoint(all[k].transform.position);
                    if (Mathf.Abs(a.z - b.z) < 0.05f && Mathf.Sign(a.x) != Mathf.Sign(b.x))
                    {
                        axles.Add(a.x < b.x ? new[] { all[i], all[k] } : new[] { all[k], all[i] });
                        used.Add(all[i]);
                        used.Add(all[k]);
                        break;
                    }
                }
            }
            return axles.ToArray();
        }

        /// <summary>
        /// Only trucks simulated on this machine are driven: remote, dead, inactive and
        /// rigidbody-less trucks are skipped. The call order matters. Tuning sets DrivenWheelCount
        /// before propulsion and roll centering use it, and telemetry runs last so it reads this
        /// tick's Last* values. A handling entry exists only after ApplyHandling has run for that
        /// truck.
        /// </summary>
        private void FixedUpdate()
        {
            if (physicsDisabled)
            {
                return;
            }
            try
            {
                Prune();
                for (int i = 0; i < registered.Count; i++)
                {
                    EntitySELREFENWorkmaster truck = registered[i];
                    if (truck == null || !truck.gameObject.activeInHierarchy || truck.IsDead() || truck.isEntityRemote || truck.vehicleRB == null)
                    {
                        continue;
                    }
                    ApplySpeedSteering(truck);
                    HandlingState state;
                    // The reference check skips an entry whose entityId now belongs to a different
                    // truck object.
                    if (handling.TryGetValue(truck.entityId, out state) && state.Truck == truck)
                    {
                        ApplyStandaloneTuning(state);
                        ApplyStandalonePropulsion(state);
                        ApplyRollCentering(state);
                        ApplyAntiRoll(state);
                        LogTelemetry(state);
                    }
                }
            }
            catch (Exception e)
            {
                physicsDisabled = true;
                Debug.LogWarning("[SELREFEN Workmaster] Driving assists disabled after " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Runs after all Update calls, and the DefaultExecutionOrder attribute places it late
        /// among scripts. Lamps and drum each guard themselves; the frame-time sample is taken
        /// every frame whether or not telemetry runs.
        /// </summary>
        private void LateUpdate()
        {
            WorstFrame = Mathf.Max(WorstFrame, Time.unscaledDeltaTime);
            Prune();
            for (int i = 0; i < registered.Count; i++)
            {
                EntitySELREFENWorkmaster truck = registered[i];
                if (truck == null || !truck.gameObject.activeInHierarchy)
                {
                    continue;
                }
                UpdateLamps(truck);
                UpdateDrum(truck);
            }
            UpdateLiveries();
            MixerConcrete.Tick(registered);
        }

        /// <summary>
        /// Re-applies liveries to every truck when WorkmasterLiveries.Pending is set, and otherwise
        /// at most once per second of real time. nextLiveryAt starts at 0, so the first frame
        /// always applies.
        /// </summary>
        private void UpdateLiveries()
        {
            float now = Time.realtimeSinceStartup;
            if (!WorkmasterLiveries.Pending && now < nextLiveryAt)
            {
                return;
            }
            WorkmasterLiveries.Pending = false;
            nextLiveryAt = now + 1f;
            for (int i = 0; i < registered.Count; i++)
            {
                if (registered[i] != null)
                {
                    WorkmasterLiveries.Apply(registered[i]);
                }
            }
            WorkmasterLiveries.Prune();
        }

        /// <summary>
        /// Binds the drum lazily, and binds again if the drum transform was destroyed after a
        /// successful bind. On each change of MixerOn it picks the target rpm and fixes the
        /// spin-down rate. The rpm then moves toward the target and turns into an angle.
        /// </summary>
        private void UpdateDrum(EntitySELREFENWorkmaster truck)
        {
            if (drumsDisabled)
            {
                return;
            }
            try
            {
                DrumState drum;
                if (!drums.TryGetValue(truck.entityId, out drum) || (drum.Drum == null && !drum.Missing))
                {
                    drum = BindDrum(truck);
                    drums[truck.entityId] = drum;
                }
                if (drum.Missing || drum.Drum == null)
                {
                    return;
                }
                if (truck.MixerOn != drum.LastOn)
                {
                    drum.LastOn = truck.MixerOn;
                    // While running, the target comes from the truck's rpm property and falls back
                    // to 12.
                    drum.TargetRpm = truck.MixerOn ? DefaultOr(truck, PropMixerRpm, DefaultMixerRpm) : 0f;
                    // The rpm at the stop sets one steady rate, so the drum stops in SpinDownSeconds.
                    drum.DownRate = Mathf.Max(drum.Rpm, 1f) / SpinDownSeconds;
                }
                float dt = Time.deltaTime;
                // Spin-up uses the target, so 12 rpm ramps at 4 rpm/s. Spin-down uses the rate
                // fixed at the switch: from 12 rpm that is 12 / 4.5, about 2.67 rpm/s.
                // Mathf.Max(..., 1) keeps both rates positive when the rpm is 0.
                float rate = drum.TargetRpm > drum.Rpm
                    ? Mathf.Max(drum.TargetRpm, 1f) / SpinUpSeconds
                    : drum.DownRate;
                drum.Rpm = Mathf.MoveTowards(drum.Rpm, drum.TargetRpm, rate * dt);
                // At rest the drum is left at its last angle and no rotation is written.
                if (drum.Rpm <= 0f)
                {
                    return;
                }
                // rpm × 6 gives degrees per second, since 360 / 60 = 6; 12 rpm is 72 degrees per
                // second. Mathf.Repeat keeps the angle within 0 to 360 so float precision does not
                // degrade over long runs.
                drum.Angle = Mathf.Repeat(drum.Angle + drum.Sign * drum.Rpm * 6f * dt, 360f);
                // The axis is expressed in the parent's frame, and the turn is applied on the left
                // of Rest so it rotates the drum in that frame.
                drum.Drum.localRotation = Quaternion.AngleAxis(drum.Angle, drum.AxisInParent) * drum.Rest;
            }
            catch (Exception e)
            {
                drumsDisabled = true;
                Debug.LogWarning("[SELREFEN Workmaster] Drum disabled after " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Returns the fallback when the truck has no vehicle or the property is missing or
        /// unparsable.
        /// </summary>
        private static float DefaultOr(EntitySELREFENWorkmaster truck, string prop, float fallback)
        {
            float value;
            if (truck.vehicle == null || !TryProp(truck.vehicle.Properties, prop, out value))
            {
                return fallback;
            }
            return value;
        }

        /// <summary>
        /// Finds the drum and axis transforms, searching the entity transform first and
        /// ModelTransform second. The axis is the direction from the drum to the axis marker,
        /// converted into the drum parent's local space so it stays valid as the truck moves.
        /// LastOn is set opposite to MixerOn, so UpdateDrum sees a change on the first frame and
        /// sets the target; a mixer loaded as running therefore spins up from rest.
        /// </summary>
        private static DrumState BindDrum(EntitySELREFENWorkmaster truck)
        {
            DrumState drum = new DrumState();
            Transform body = FindDescendant(truck.transform, DrumName) ?? FindDescendant(truck.ModelTransform, DrumName);
            Transform axis = FindDescendant(truck.transform, DrumAxisName) ?? FindDescendant(truck.ModelTransform, DrumAxisName);
            // A parent is required because the axis is stored in parent space. A failed bind is
            // marked Missing and is not retried.
            if (body == null || axis == null || body.parent == null)
            {
                drum.Missing = true;
                Debug.LogWarning("[SELREFEN Workmaster] Entity " + truck.entityId + " has no wm_mixer_drum / wm_mixer_drumaxis; the drum will not turn");
                return drum;
            }
            Vector3 along = axis.position - body.position;
            drum.Drum = body;
            drum.Rest = body.localRotation;
            drum.AxisInParent = body.parent.InverseTransformDirection(along).normalized;
            drum.Sign = DefaultOr(truck, PropMixerSign, 1f) >= 0f ? 1f : -1f;
            drum.LastOn = !truck.MixerOn;
            Debug.Log("[SELREFEN Workmaster] Drum bound for entity " + truck.entityId + ": axis " + along.magnitude.ToString("F2") + " m, "
                + DefaultOr(truck, PropMixerRpm, DefaultMixerRpm).ToString("0.#") + " rpm, mixing sign " + drum.Sign.ToString("+0;-0")
                + (truck.MixerOn ? ", running from the save" : ""));
            return drum;
        }

        // ------------------------------------------------------------------
        // Lamps (BW_WM_LampReverse / BW_WM_LampWhite / BW_WM_Lamp / BW_WM_Amber /
        // BW_WM_IntGauge materials) and engine smoke (WorkmasterExhaust).
        // ------------------------------------------------------------------
        private const string ReversePrefix = "BW_WM_LampReverse";
        /// <summary>
        /// RedPrefix is also the start of ReversePrefix and WhitePrefix, so material names are
        /// tested against the longer prefixes first; see ResolveLamps.
        /// </summary>
        private const string WhitePrefix = "BW_WM_LampWhite";
        private const string RedPrefix = "BW_WM_Lamp";
        private const string AmberPrefix = "BW_WM_Amber";
        private const string GaugePrefix = "BW_WM_IntGauge";
        private const string ExhaustPrefix = "WorkmasterExhaust";

        /// <summary>
        /// Emission colours are multiplied by a level from 0 to 1 before they are written.
        /// </summary>
        private static readonly Color LampRedEmissive = new Color(1.00f, 0.100f, 0.055f);
        private static readonly Color LampAmberEmissive = new Color(1.00f, 0.450f, 0.050f);
        private static readonly Color LampWhiteEmissive = new Color(0.95f, 0.960f, 1.000f);
        private const float HeadlampLevel = 1f;
        private const float LampRunningLevel = 0.68f;
        private const float LampBrakeLevel = 1f;
        private const float AmberRunningLevel = 0.62f;
        private const float ReverseLampLevel = 1f;
        private static readonly Color GaugeGlowEmissive = new Color(0.62f, 0.42f, 0.12f);

        /// <summary>
        /// Lamp bindings keyed by entityId and rebuilt when the stored truck object differs.
        /// </summary>
        private readonly Dictionary<int, LampSet> lamps = new Dictionary<int, LampSet>();
        private bool lampsDisabled;
        /// <summary>
        /// Real-time moment of the next periodic livery pass in UpdateLiveries.
        /// </summary>
        private float nextLiveryAt;

        /// <summary>
        /// Holds one truck's cloned lamp materials, its two rear lights, exhaust systems and gauge
        /// needles. The Last* values start at -1, a level that is never computed, so the first
        /// UpdateLamps call writes every group's emission once.
        /// </summary>
        private sealed class LampSet
        {
            internal EntitySELREFENWorkmaster Truck;
            internal bool LastReversing;
            internal Light RedGlow;            // glow behind the red lamp row
            internal Light ReverseFlood;       // white rear-facing flood for reversing
            internal ParticleSystem[] Exhaust; // engine smoke
            internal Transform[] Needles;      // speedo, tach, fuel, air, oil, temp, volts, turbo
            internal Quaternion[] NeedleRest;
            internal float[] NeedleShown;
            internal readonly List<Material> Red = new List<Material>();
            internal readonly List<Material> Amber = new List<Material>();
            internal readonly List<Material> White = new List<Material>();
            internal readonly List<Material> Reverse = new List<Material>();
            internal readonly List<Material> Gauge = new List<Material>();
            internal float LastRed = -1f;
            internal float LastAmber = -1f;
            internal float LastWhite = -1f;
            internal float LastReverse = -1f;
            internal float LastGauge = -1f;
            internal int LastHeadlightState = -1;
            // Air and temperature gauge state, damped toward targets each frame.
            internal float AirShown = 0.80f;
            internal float TempShown = 0.18f;
        }

        /// <summary>
        /// Works out brake and reverse lamp state from the throttle input and the flat velocity.
        /// Reversing needs the throttle below -0.05 while not moving forward faster than 0.5 m/s.
        /// Braking is the jump input, or throttle set against the direction of travel above 0.75
        /// m/s. Example: rolling forward at 3 m/s with throttle -1 gives braking and no reverse.
        /// Standing still with throttle -1 gives reverse and no braking.
        /// </summary>
        private static void EvaluateLampIntent(EntitySELREFENWorkmaster truck, out bool braking, out bool reversing)
        {
            braking = false;
            reversing = false;
            if (truck.movementInput == null)
            {
                return;
            }
            float throttle = truck.movementInput.moveForward;
            float forward = 0f;
            float speed = 0f;
            Rigidbody rb = truck.vehicleRB;
            if (rb != null)
            {
                Vector3 planar = Vector3.ProjectOnPlane(rb.velocity, Vector3.up);
                speed = planar.magnitude;
                forward = Vector3.Dot(planar, rb.transform.forward);
            }
            // Reverse is judged from the requested direction while not rolling forward.
            reversing = throttle < -0.05f && forward < 0.5f;
            bool brake = truck.movementInput.jump;
            bool serviceBrake = speed > 0.75f && ((forward > 0.5f && throttle < -0.05f)
                || (forward < -0.5f && throttle > 0.05f));
            braking = brake || serviceBrake;
        }

        /// <summary>
        /// The order of these names fixes the index used by NeedleSweep and by the target array in
        /// UpdateNeedles.
        /// </summary>
        private static readonly string[] NeedleNames = { "speedo", "tach", "fuel", "air", "oil", "temp", "volts", "turbo" };
        // Needle sweeps in degrees: speedo and tach ~270 deg of dial, the small gauges ~240 deg.
        private static readonly float[] NeedleSweep = { 270f, 270f, 240f, 240f, 240f, 240f, 240f, 240f };
        /// <summary>
        /// Builds a 0–1 target for each gauge, moves the shown value toward it at NeedleSlew per
        /// second, then rotates the needle by shown value × sweep from its rest pose. RPM is made
        /// up: 700 idle + 1100 × throttle + 500 × speed fraction up to 15 m/s. Example: half
        /// throttle at 7.5 m/s gives 700 + 550 + 250 = 1500 rpm, which is 0.6 of 2500, or 162
        /// degrees of the tach's 270.
        /// </summary>
        private static void UpdateNeedles(EntitySELREFENWorkmaster truck, LampSet set, bool braking)
        {
            if (set.Needles == null || truck.vehicle == null)
            {
                return;
            }
            Vehicle v = truck.vehicle;
            float dt = Time.deltaTime;

            float speed = Mathf.Abs(v.CurrentForwardVelocity);
            float mph = speed * 2.23694f;
            bool running = truck.IsEngineRunning;
            float throttle = Mathf.Clamp01(Mathf.Abs(v.CurrentMotorTorquePercent));
            float rpm = running ? 700f + 1100f * throttle + 500f * Mathf.Clamp01(speed / 15f) : 0f;

            // With the engine off, the target sits 0.02 × dt below the current value, so air falls
            // at 0.02 per second and takes about 41 s to go from 0.82 to 0. Braking with the
            // engine running pulls it toward 0.66 at the faster 0.25 per second.
            float airMain = running ? (braking ? 0.66f : 0.82f) : Mathf.Max(0f, set.AirShown - 0.02f * dt);
            set.AirShown = Mathf.MoveTowards(set.AirShown, airMain, (braking ? 0.25f : 0.06f) * dt);
            // Temperature warms at 0.006 per second, taking 90 s from 0.18 to 0.72. It cools at
            // 0.002 per second, taking 270 s back.
            set.TempShown = Mathf.MoveTowards(set.TempShown,
                running ? 0.72f : 0.18f,
                (running ? 0.006f : 0.002f) * dt);
            // Entries must stay in NeedleNames order: speedo, tach, fuel, air, oil, temp, volts,
            // turbo.
            float[] target = new float[]
            {
                Mathf.Clamp01(mph / SpeedoMaxMph),
                Mathf.Clamp01(rpm / TachMaxRpm),
                Mathf.Clamp01(v.GetFuelPercent()),
                set.AirShown,
                running ? 0.48f + 0.15f * throttle : 0f,
                set.TempShown,
                running ? 0.86f : 0.74f,
                running ? Mathf.Clamp01(throttle * 0.75f * Mathf.Clamp01(speed / 6f)) : 0f
            };

            Transform body = truck.ModelTransform != null ? truck.ModelTransform : truck.transform;
            for (int i = 0; i < set.Needles.Length; i++)
            {
                Transform needle = set.Needles[i];
                if (needle == null)
                {
                    continue;
                }
                // At 3.5 per second a needle covers its whole range in about 0.29 s.
                set.NeedleShown[i] = Mathf.MoveTowards(set.NeedleShown[i], target[i], NeedleSlew * dt);
                // localRotation is relative to the parent frame, so the sweep axis is the body's
                // forward expressed in that frame.
                Vector3 sweepAxis = needle.parent != null ? needle.parent.InverseTransformDirection(body.forward) : Vector3.forward;
                // Rebuilt from the stored rest rotation every frame, so the angle never
                // accumulates drift.
                needle.localRotation = Quaternion.AngleAxis(set.NeedleShown[i] * NeedleSweep[i], sweepAxis) * set.NeedleRest[i];
            }
        }

        /// <summary>
        /// Looks up each needle as "ri_needle_" plus its name among all child transforms, inactive
        /// ones included, taking the first match. The arrays always have NeedleNames.Length slots;
        /// slots with no match stay null and UpdateNeedles skips them.
        /// </summary>
        private static void BindNeedles(EntitySELREFENWorkmaster truck, LampSet set)
        {
            set.Needles = new Transform[NeedleNames.Length];
            set.NeedleRest = new Quaternion[NeedleNames.Length];
            set.NeedleShown = new float[NeedleNames.Length];
            Transform[] all = truck.GetComponentsInChildren<Transform>(true);
            int bound = 0;
            for (int i = 0; i < NeedleNames.Length; i++)
            {
                string wanted = "ri_needle_" + NeedleNames[i];
                for (int k = 0; k < all.Length; k++)
                {
                    if (all[k].name == wanted)
                    {
                        set.Needles[i] = all[k];
                        set.NeedleRest[i] = all[k].localRotation;
                        bound++;
                        break;
                    }
                }
            }
            Debug.Log("[SELREFEN Workmaster] Gauges bound for entity " + truck.entityId + ": " + bound + "/" + NeedleNames.Length + " needles");
        }

        /// <summary>
        /// Returns the cached lamp set, or builds one the first time. Each lamp material is cloned
        /// once, with emission enabled, and swapped into the renderers' material arrays so emission
        /// changes affect only this truck. The build also binds needles, creates the rear lights
        /// and collects the exhaust systems. UpdateLamps calls this every frame, but after the
        /// first call it is a dictionary lookup.
        /// </summary>
        private LampSet ResolveLamps(EntitySELREFENWorkmaster truck)
        {
            LampSet found;
            if (lamps.TryGetValue(truck.entityId, out found) && found.Truck == truck)
            {
                return found;
            }
            LampSet set = new LampSet { Truck = truck };
            // One runtime-material clone per source material, shared by every renderer
            // and slot that carries it.
            Dictionary<Material, Material> bound = new Dictionary<Material, Material>();
            Renderer[] rs = truck.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < rs.Length; r++)
            {
                // The sharedMaterials getter returns an array copy, so changed slots take effect
                // only when the array is assigned back below.
                Material[] mats = rs[r].sharedMaterials;
                bool replaced = false;
                for (int m = 0; m < mats.Length; m++)
                {
                    Material mat = mats[m];
                    if (mat == null)
                    {
                        continue;
                    }
                    // Longer prefixes are tested before RedPrefix, because reverse and white
                    // material names also start with it. A name matching none of the prefixes is
                    // left untouched.
                    List<Material> group = mat.name.StartsWith(ReversePrefix, StringComparison.Ordinal)
                        ? set.Reverse : mat.name.StartsWith(WhitePrefix, StringComparison.Ordinal) ? set.White
                        : mat.name.StartsWith(RedPrefix, StringComparison.Ordinal) ? set.Red
                        : mat.name.StartsWith(AmberPrefix, StringComparison.Ordinal) ? set.Amber
                        : mat.name.StartsWith(GaugePrefix, StringComparison.Ordinal) ? set.Gauge : null;
                    if (group == null)
                    {
                        continue;
                    }
                    Material lit;
                    if (!bound.TryGetValue(mat, out lit))
                    {
                        lit = new Material(mat);
                        // Enables the emission keyword so shaders that gate emission on it render
                        // the colour set later.
                        lit.EnableKeyword("_EMISSION");
                        bound[mat] = lit;
                        group.Add(lit);
                    }
                    mats[m] = lit;
                    replaced = true;
                }
                if (replaced)
                {
                    rs[r].sharedMaterials = mats;
                }
            }
            BindNeedles(truck, set);
            // The lights are parented to the model, falling back to the entity transform, so they
            // move with the body.
            CreateRearLights(truck.ModelTransform != null ? truck.ModelTransform : truck.transform, set);
            List<ParticleSystem> exhaust = new List<ParticleSystem>();
            foreach (ParticleSystem fx in truck.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (fx.name.StartsWith(ExhaustPrefix, StringComparison.Ordinal))
                {
                    exhaust.Add(fx);
                }
            }
            set.Exhaust = exhaust.ToArray();
            lamps[truck.entityId] = set;
            Debug.Log("[SELREFEN Workmaster] Lamps bound for entity " + truck.entityId + ": red " + set.Red.Count
                + ", amber " + set.Amber.Count + ", white " + set.White.Count
                + ", reverse " + set.Reverse.Count + ", gauge " + set.Gauge.Count
                + ", rear lights " + (set.RedGlow != null && set.ReverseFlood != null)
                + ", exhaust " + set.Exhaust.Length);
            return set;
        }
        /// <summary>
        /// Slew is in gauge fraction per second; the maxima map mph and rpm onto 0–1.
        /// </summary>
        private const float NeedleSlew = 3.5f;      // full sweep in under a second: a pointer, not a counter
        private const float SpeedoMaxMph = 100f;
        private const float TachMaxRpm = 2500f;

        /// <summary>
        /// Null entries, such as destroyed materials, are skipped.
        /// </summary>
        private static void Emit(List<Material> mats, Color color)
        {
            for (int i = 0; i < mats.Count; i++)
            {
                if (mats[i] != null)
                {
                    mats[i].SetColor("_EmissionColor", color);
                }
            }
        }

        /// <summary>
        /// Emission is written only when a group's level changes, tracked by the Last* fields. The
        /// two rear lights are toggled every frame. Red shows full for braking, otherwise 0.68 with
        /// headlights on, otherwise off. An exception disables lamp handling for every truck.
        /// </summary>
        private void UpdateLamps(EntitySELREFENWorkmaster truck)
        {
            if (lampsDisabled)
            {
                return;
            }
            try
            {
                LampSet set = ResolveLamps(truck);

                bool hi = truck.IsHeadlightOn;
                // Kept as an int so the -1 start value forces a log on the first frame.
                int headlightState = hi ? 1 : 0;
                if (headlightState != set.LastHeadlightState)
                {
                    set.LastHeadlightState = headlightState;
                    Debug.Log("[SELREFEN Workmaster] Entity " + truck.entityId + " headlights "
                        + (hi ? "ON" : "OFF"));
                }

                bool braking;
                bool reversing;
                EvaluateLampIntent(truck, out braking, out reversing);
                UpdateNeedles(truck, set, braking);
                float redLevel = braking ? LampBrakeLevel : hi ? LampRunningLevel : 0f;
                float amberLevel = hi ? AmberRunningLevel : 0f;
                float whiteLevel = hi ? HeadlampLevel : 0f;
                float reverseLevel = reversing ? ReverseLampLevel : 0f;   // Reverse row stays independent of the headlights.
                float gaugeLevel = hi ? 1f : 0f;

                // Exact float comparison works here because each level is one of a few constants.
                if (redLevel != set.LastRed)
                {
                    set.LastRed = redLevel;
                    Emit(set.Red, LampRedEmissive * redLevel);
                }
                if (amberLevel != set.LastAmber)
                {
                    set.LastAmber = amberLevel;
                    Emit(set.Amber, LampAmberEmissive * amberLevel);
                }
                if (whiteLevel != set.LastWhite)
                {
                    set.LastWhite = whiteLevel;
                    Emit(set.White, LampWhiteEmissive * whiteLevel);
                }
                if (reverseLevel != set.LastReverse)
                {
                    set.LastReverse = reverseLevel;
                    Emit(set.Reverse, LampWhiteEmissive * reverseLevel);
                }
                if (gaugeLevel != set.LastGauge)
                {
                    set.LastGauge = gaugeLevel;
                    Emit(set.Gauge, GaugeGlowEmissive * gaugeLevel);
                }
                if (set.RedGlow != null)
                {
                    set.RedGlow.enabled = redLevel > 0f;
                    if (redLevel > 0f)
                    {
                        // The glow doubles from 1.1 to 2.2 under braking and is disabled whenever
                        // the red level is 0.
                        set.RedGlow.intensity = braking ? 2.2f : 1.1f;
                    }
                }
                if (set.ReverseFlood != null)
                {
                    set.ReverseFlood.enabled = reversing;
                }
                if (reversing != set.LastReversing)
                {
                    set.LastReversing = reversing;
                    Debug.Log("[SELREFEN Workmaster] Entity " + truck.entityId + " reverse " + (reversing ? "ON" : "OFF"));
                }
                UpdateExhaust(truck, set);
            }
            catch (Exception e)
            {
                lampsDisabled = true;
                Debug.LogWarning("[SELREFEN Workmaster] Lamp driving disabled after " + e.GetType().Name + ": " + e.Message);
            }
        }

        // Engine exhaust: puff rate tracks the throttle; the colour darkens under load
        // and greys at idle.
        private static readonly Color ExhaustIdleColor = new Color(0.42f, 0.42f, 0.43f, 0.28f);
        private static readonly Color ExhaustLoadColor = new Color(0.18f, 0.18f, 0.19f, 0.55f);

        /// <summary>
        /// Puff rate is 7 + 30 × |throttle| particles per second while running; half throttle gives
        /// 22. Colour moves from the grey idle tint to the dark load tint with throttle. Having a
        /// driver counts as running. Systems are started when needed but never stopped here: a rate
        /// of 0 just stops new particles.
        /// </summary>
        private static void UpdateExhaust(EntitySELREFENWorkmaster truck, LampSet set)
        {
            if (set.Exhaust == null || set.Exhaust.Length == 0)
            {
                return;
            }
            bool running = truck.IsEngineRunning || truck.HasDriver;
            float throttle = truck.movementInput == null ? 0f : Mathf.Abs(truck.movementInput.moveForward);
            float rate = running ? 7f + 30f * throttle : 0f;
            Color color = Color.Lerp(ExhaustIdleColor, ExhaustLoadColor, throttle);
            for (int i = 0; i < set.Exhaust.Length; i++)
            {
                ParticleSystem fx = set.Exhaust[i];
                if (fx == null)
                {
                    continue;
                }
                ParticleSystem.EmissionModule emission = fx.emission;
                emission.rateOverTime = rate;
                ParticleSystem.MainModule main = fx.main;
                main.startColor = color;
                if (running && !fx.isPlaying)
                {
                    fx.Play();
                }
            }
        }

        /// <summary>
        /// Creates a red point glow between the outer tail lenses and a white spot flood between
        /// the inner ones, both disabled until UpdateLamps turns them on. If any of the four lens
        /// transforms is missing, neither light is made and UpdateLamps skips both.
        /// </summary>
        private static void CreateRearLights(Transform model, LampSet set)
        {
            // The glow sits between the outer tail lenses (*_0), the flood between the
            // inner ones (*_2).
            Transform rL0 = FindDescendant(model, "rm_taillens_L_0");
            Transform rR0 = FindDescendant(model, "rm_taillens_R_0");
            Transform rL2 = FindDescendant(model, "rm_taillens_L_2");
            Transform rR2 = FindDescendant(model, "rm_taillens_R_2");
            if (rL0 == null || rR0 == null || rL2 == null || rR2 == null)
            {
                return;
            }
            // Rearward from the model, pointing out of the tail lenses.
            Vector3 lensFacing = -model.forward;

            GameObject glowObj = new GameObject("WorkmasterRearGlow");
            glowObj.transform.SetParent(model, false);
            // Assigning position sets world space, after SetParent with false kept the new
            // object's local defaults.
            glowObj.transform.position = (rL0.position + rR0.position) * 0.5f + lensFacing * 0.30f;
            Light glow = glowObj.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.range = 3.2f;
            glow.intensity = 0f;
            glow.color = new Color(0.9f, 0.12f, 0.1f);
            glow.shadows = LightShadows.None;
            glow.enabled = false;
            set.RedGlow = glow;

            GameObject floodObj = new GameObject("WorkmasterReverseFlood");
            floodObj.transform.SetParent(model, false);
            floodObj.transform.position = (rL2.position + rR2.position) * 0.5f + lensFacing * 0.25f;
            // The aim mixes 0.85 rearward with 0.5 downward, tilting the spot about 30 degrees
            // below the horizontal.
            floodObj.transform.rotation = Quaternion.LookRotation((lensFacing * 0.85f - model.up * 0.5f).normalized, model.up);
            Light flood = floodObj.AddComponent<Light>();
            flood.type = LightType.Spot;
            flood.range = 10f;
            flood.spotAngle = 80f;
            flood.intensity = 2.2f;
            flood.color = new Color(0.95f, 0.96f, 1.0f);
            flood.shadows = LightShadows.None;
            flood.enabled = false;
            set.ReverseFlood = flood;
        }

        /// <summary>
        /// Runs every physics tick. It raises the solver iterations and each wheel's friction
        /// stiffness to fixed floors, never lowering them. Wheels 0 and 1 get the steering floors;
        /// every later wheel gets the drive floors and is counted as driven. That count feeds the
        /// propulsion and roll centering that follow, and the profile is logged once per
        /// HandlingState.
        /// </summary>
        private static void ApplyStandaloneTuning(HandlingState state)
        {
            EntitySELREFENWorkmaster truck = state.Truck;
            Rigidbody rb = truck.vehicleRB;
            rb.solverIterations = Mathf.Max(rb.solverIterations, 12);
            rb.solverVelocityIterations = Mathf.Max(rb.solverVelocityIterations, 8);
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            int driven = 0;
            if (truck.wheels != null)
            {
                for (int i = 0; i < truck.wheels.Length; i++)
                {
                    EntityVehicle.Wheel wheel = truck.wheels[i];
                    if (wheel == null || wheel.wheelC == null)
                    {
                        continue;
                    }
                    WheelCollider collider = wheel.wheelC;
                    WheelFrictionCurve fwd = collider.forwardFriction;
                    WheelFrictionCurve side = collider.sidewaysFriction;
                    // Classification here is by index, so the first two wheel entries are always
                    // treated as steering.
                    if (i < 2)
                    {
                        fwd.stiffness = Mathf.Max(fwd.stiffness, SteerForwardStiffness);
                        side.stiffness = Mathf.Max(side.stiffness, SteerSidewaysStiffness);
                    }
                    else
                    {
                        fwd.stiffness = Mathf.Max(fwd.stiffness, DriveForwardStiffness);
                        side.stiffness = Mathf.Max(side.stiffness, DriveSidewaysStiffness);
                        driven++;
                    }
                    collider.forwardFriction = fwd;
                    collider.sidewaysFriction = side;
                }
            }
            state.DrivenWheelCount = driven;
            if (!state.TuningLogged && driven > 0)
            {
                state.TuningLogged = true;
                Debug.Log("[SELREFEN Workmaster] Driving profile armed for entity " + truck.entityId + ": " + driven
                    + " driven wheels at traction stiffness " + DriveForwardStiffness.ToString("0.00") + "/" + DriveSidewaysStiffness.ToString("0.00")
                    + ", roll recovery " + RollSpring.ToString("0.0") + "/" + RollDamper.ToString("0.0"));
            }
        }

        /// <summary>
        /// Uses the same index rule as the tuning pass, counting wheels from index 2 whose
        /// colliders report ground contact.
        /// </summary>
        private static int CountGroundedDriven(EntitySELREFENWorkmaster truck)
        {
            int count = 0;
            if (truck.wheels == null)
            {
                return 0;
            }
            for (int i = 2; i < truck.wheels.Length; i++)
            {
                EntityVehicle.Wheel wheel = truck.wheels[i];
                if (wheel != null && wheel.wheelC != null && wheel.wheelC.isGrounded)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Pushes the rigidbody by adding velocity along the flat heading rather than through wheel
        /// torque. Steps: read the input, stop on deadband or braking, choose acceleration and top
        /// speed, taper near top speed, scale by traction, then apply the larger of that change and
        /// the launch correction. Example: forward at 18 m/s, full throttle, 3 of 4 driven wheels
        /// grounded. Taper is 2/3, requested is 2.27, traction is 0.8875, applied is about 2.01
        /// m/s², which is 0.040 m/s per 0.02 s tick.
        /// </summary>
        private static void ApplyStandalonePropulsion(HandlingState state)
        {
            EntitySELREFENWorkmaster truck = state.Truck;
            Rigidbody rb = truck.vehicleRB;
            Vector3 heading = Vector3.ProjectOnPlane(rb.transform.forward, Vector3.up).normalized;
            // The flat heading is near zero when the truck points straight up or down, and then
            // nothing is applied.
            if (heading.sqrMagnitude < 0.99f)
            {
                return;
            }
            Vector3 planar = Vector3.ProjectOnPlane(rb.velocity, Vector3.up);
            float forward = Vector3.Dot(planar, heading);
            float speed = planar.magnitude;
            float throttle = truck.movementInput == null ? 0f : truck.movementInput.moveForward;
            bool turbo = truck.movementInput != null && truck.movementInput.running;
            // The jump input also counts as braking here, which blocks propulsion entirely.
            bool serviceBrake = (speed > 0.75f && ((forward > 0.5f && throttle < -0.05f) || (forward < -0.5f && throttle > 0.05f)))
                || (truck.movementInput != null && truck.movementInput.jump);
            state.LastThrottle = throttle;
            state.LastTurbo = turbo;
            state.LastServiceBrake = serviceBrake;
            state.LastAppliedAcceleration = 0f;
            state.LastGroundedDrivenWheels = CountGroundedDriven(truck);
            // Clearing the intent means the next press restarts the launch timer.
            if (Mathf.Abs(throttle) <= 0.05f || serviceBrake)
            {
                state.PropulsionIntentSign = 0;
                state.PropulsionIntentStartedAt = 0f;
                return;
            }
            bool reverse = throttle < 0f;
            int sign = reverse ? -1 : 1;
            // The launch timer restarts whenever the requested direction changes sign.
            if (sign != state.PropulsionIntentSign)
            {
                state.PropulsionIntentSign = sign;
                state.PropulsionIntentStartedAt = Time.realtimeSinceStartup;
            }
            float accel = reverse
                ? (turbo ? TurboReverseAcceleration : NormalReverseAcceleration)
                : (turbo ? TurboForwardAcceleration : NormalForwardAcceleration);
            float topSpeed = reverse
                ? (turbo ? TurboReverseSpeed : NormalReverseSpeed)
                : (turbo ? TurboForwardSpeed : NormalForwardSpeed);
            float along = reverse ? -forward : forward;
            // At or above top speed the taper is 0 and only the launch term could push. From 3 m/s
            // below top speed and slower, the force is full.
            float taper = Mathf.Clamp01((topSpeed - along) / PropulsionSpeedTaperRange);
            float requested = Mathf.Abs(throttle) * accel * taper;
            // With 4 driven wheels and 2 grounded, the factor is Lerp(0.55, 1, 0.5) = 0.775. With
            // none grounded, or no driven wheels counted, it is 0.15.
            float traction = state.DrivenWheelCount <= 0 || state.LastGroundedDrivenWheels <= 0
                ? UngroundedFallbackTractionFactor
                : Mathf.Lerp(MinimumGroundedTractionFactor, 1f, (float)state.LastGroundedDrivenWheels / state.DrivenWheelCount);
            float applied = requested * traction;
            float deltaV = applied * Mathf.Max(Time.fixedDeltaTime, 0.001f);
            float launch = 0f;
            // Below 2 m/s along the requested direction, a target speed ramps up over 0.65 s of
            // held throttle, and the shortfall is capped at 0.18 m/s per tick. Example: held 0.325
            // s forward at 0.2 m/s gives a target of 0.75, a shortfall of 0.55, capped to 0.18.
            if (along < LaunchFullStrengthUntilSpeed)
            {
                float held = Mathf.Max(Time.realtimeSinceStartup - state.PropulsionIntentStartedAt, 0f);
                launch = Mathf.Clamp((reverse ? ReverseLaunchEngagementSpeed : ForwardLaunchEngagementSpeed) * Mathf.Clamp01(held / LaunchEngagementSeconds) - along,
                    0f, MaximumLaunchVelocityCorrectionPerTick);
            }
            // WakeUp ensures a sleeping body responds to the changed velocity.
            rb.velocity += (reverse ? -heading : heading) * Mathf.Max(deltaV, launch);
            rb.WakeUp();
            state.LastAppliedAcceleration = applied;
        }

        /// <summary>
        /// Applies a spring-damper torque about the flat heading that pushes the truck back toward
        /// level roll. It is clamped to ±8 rad/s² and scaled by the fraction of driven wheels
        /// grounded. Example: 10 degrees of roll gives a spring term of about 2.43. With a roll
        /// rate of 0.1 rad/s the damper removes 0.65, leaving 1.78. Half the driven wheels grounded
        /// gives 0.89 rad/s².
        /// </summary>
        private static void ApplyRollCentering(HandlingState state)
        {
            Rigidbody rb = state.Truck.vehicleRB;
            float grounded = state.DrivenWheelCount <= 0 ? 0f : Mathf.Clamp01((float)CountGroundedDriven(state.Truck) / state.DrivenWheelCount);
            Vector3 heading = Vector3.ProjectOnPlane(rb.transform.forward, Vector3.up).normalized;
            if (heading.sqrMagnitude < 0.99f)
            {
                return;
            }
            // The dot of Cross(world up, body up) with the heading is the sine of the roll angle.
            // It is clamped before Asin to keep rounding inside the valid range.
            float rollSin = Mathf.Clamp(Vector3.Dot(Vector3.Cross(Vector3.up, rb.transform.up), heading), -1f, 1f);
            state.LastRollDegrees = Mathf.Asin(rollSin) * Mathf.Rad2Deg;
            float rollRate = Vector3.Dot(rb.angularVelocity, heading);
            // Nothing is applied when no driven wheel is grounded, or while the truck is nearly
            // level and nearly still in roll.
            if (grounded <= 0f || (Mathf.Abs(state.LastRollDegrees) <= RollCenteringAngleDeadband && Mathf.Abs(rollRate) <= RollCenteringRateDeadband))
            {
                return;
            }
            // The cross product is taken in the opposite order from the measurement, so the spring
            // term opposes the roll.
            float correction = Mathf.Clamp(Vector3.Dot(Vector3.Cross(rb.transform.up, Vector3.up), heading) * RollSpring - rollRate * RollDamper,
                -MaximumRollAcceleration, MaximumRollAcceleration) * grounded;
            rb.AddTorque(heading * correction, ForceMode.Acceleration);
            rb.WakeUp();
        }

        /// <summary>
        /// Acts like an anti-roll bar. For each paired axle, the difference in suspension extension
        /// times the configured stiffness gives a force that pushes down at the more extended wheel
        /// and up at the more compressed one. Example: extensions 0.6 and 0.2 with stiffness 5000
        /// give 2000 N. Only wheels touching the ground receive force, and forces under 1 N are
        /// skipped.
        /// </summary>
        private static void ApplyAntiRoll(HandlingState state)
        {
            if (state.AntiRoll <= 0f || state.Axles == null)
            {
                return;
            }
            Rigidbody rb = state.Truck.vehicleRB;
            // Forces have no effect on a kinematic body, so the loop is skipped.
            if (rb.isKinematic)
            {
                return;
            }
            for (int i = 0; i < state.Axles.Length; i++)
            {
                WheelCollider left = state.Axles[i][0];
                WheelCollider right = state.Axles[i][1];
                if (left == null || right == null)
                {
                    continue;
                }
                float travelLeft = SuspensionTravel(left);
                float travelRight = SuspensionTravel(right);
                float force = (travelLeft - travelRight) * state.AntiRoll;
                if (Mathf.Abs(force) < 1f)
                {
                    continue;
                }
                if (travelLeft < 1f)
                {
                    rb.AddForceAtPosition(left.transform.up * -force, left.transform.position);
                }
                if (travelRight < 1f)
                {
                    rb.AddForceAtPosition(right.transform.up * force, right.transform.position);
                }
            }
        }

        /// <summary>
        /// Extension fraction: 0 is fully compressed and 1 fully extended. A wheel without a ground
        /// hit returns 1, which ApplyAntiRoll reads as airborne. The distance from the wheel centre
        /// to the hit point, minus the radius, is divided by the suspension distance, which is
        /// floored to avoid dividing by zero.
        /// </summary>
        private static float SuspensionTravel(WheelCollider wheel)
        {
            WheelHit hit;
            if (!wheel.GetGroundHit(out hit))
            {
                return 1f;
            }
            return Mathf.Clamp01((-wheel.transform.InverseTransformPoint(hit.point).y - wheel.radius) / Mathf.Max(wheel.suspensionDistance, 0.001f));
        }

        /// <summary>
        /// Writes one telemetry line per interval: every second while moving faster than 0.25 m/s,
        /// throttling or braking, and every ten seconds otherwise. An idle truck with the mixer off
        /// gets no line, but its next check is still scheduled. WorstFrame is reset only after a
        /// line is written.
        /// </summary>
        private static void LogTelemetry(HandlingState state)
        {
            if (Time.realtimeSinceStartup < state.NextTelemetryAt)
            {
                return;
            }
            EntitySELREFENWorkmaster truck = state.Truck;
            float speed = Vector3.ProjectOnPlane(truck.vehicleRB.velocity, Vector3.up).magnitude;
            bool active = speed > 0.25f || Mathf.Abs(state.LastThrottle) > 0.05f || state.LastServiceBrake;
            state.NextTelemetryAt = Time.realtimeSinceStartup + (active ? TelemetryIntervalSeconds : IdleTelemetryIntervalSeconds);
            if (!active && !truck.MixerOn)
            {
                return;
            }
            DrumState drum;
            // Reports 0 rpm when the controller is absent or the drum is not yet bound.
            float drumRpm = instance != null && instance.drums.TryGetValue(truck.entityId, out drum) ? drum.Rpm : 0f;
            Debug.Log("[SELREFEN Workmaster Telemetry] entity=" + truck.entityId
                + ", speed=" + speed.ToString("0.00") + " m/s"
                + ", throttle=" + state.LastThrottle.ToString("0.00")
                + ", turbo=" + state.LastTurbo
                + ", serviceBrake=" + state.LastServiceBrake
                + ", appliedAccel=" + state.LastAppliedAcceleration.ToString("0.00") + " m/s2"
                + ", groundedDrive=" + state.LastGroundedDrivenWheels + "/" + state.DrivenWheelCount
                + ", roll=" + state.LastRollDegrees.ToString("0.0") + " deg"
                + ", mixer=" + (truck.MixerOn ? "on" : "off")
                + ", mix=" + ModeName(truck.MixerMode)
                + ", drum=" + drumRpm.ToString("0.0") + " rpm"
                + ", worstFrame=" + (WorstFrame * 1000f).ToString("0.0") + " ms"
                + ", steer=" + (truck.vehicle != null ? truck.vehicle.CurrentSteeringPercent : 0f).ToString("0.00") + ".");
            WorstFrame = 0f;
        }

        /// <summary>
        /// Searches the root and all descendants, inactive ones included, and returns the first
        /// exact, case-sensitive name match in GetComponentsInChildren order. A null root returns
        /// null, which lets callers chain a second root with ??.
        /// </summary>
        private static Transform FindDescendant(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (string.Equals(all[i].name, name, StringComparison.Ordinal))
                {
                    return all[i];
                }
            }
            return null;
        }
    }
}
