// Stand-in for UnityEngine's rendering, lighting, particle, physics, camera and asset-bundle parts:
// Unity can't be had here. Written from the mod's calls. Rigidbodies really move under forces;
// wheels meet a flat ground at height 0. An asset bundle is a plain text file of its own format,
// one texture name a line; the blank placeholder holds none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(string name)
        {
            this.name = name;
        }

        // The copy keeps the name, the values and the keywords.
        public Material(Material source) : this(source.name)
        {
            foreach (KeyValuePair<string, object> pair in source.values) values[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
        }

        public bool HasProperty(string property) => values.ContainsKey(property);
        public Texture GetTexture(string property) => values.TryGetValue(property, out object v) ? v as Texture : null;
        public void SetTexture(string property, Texture texture) => values[property] = texture;
        public float GetFloat(string property) => values.TryGetValue(property, out object v) && v is float f ? f : 0f;
        public void SetFloat(string property, float value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out object v) && v is Color c ? c : default;
        public void SetColor(string property, Color value) => values[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public bool enabled = true;

        // Like Unity's, the getter hands out a copy: edits show only once assigned back.
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }
    }

    public enum LightType { Spot, Directional, Point }

    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public float range = 10f;
        public float spotAngle = 30f;
        public float intensity = 1f;
        public Color color = new Color(1f, 1f, 1f);
        public LightShadows shadows;
    }

    public sealed class Camera : Behaviour
    {
        public float nearClipPlane = 0.3f;
    }

    public sealed class ParticleSystem : Component
    {
        private float rate;
        private Color startColor = new Color(1f, 1f, 1f);

        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public float EmissionRate => rate;
        public Color StartColor => startColor;
        public EmissionModule emission => new EmissionModule(this);
        public MainModule main => new MainModule(this);

        // The modules are views: what is set on them writes through to the system.
        public struct EmissionModule
        {
            private readonly ParticleSystem owner;
            internal EmissionModule(ParticleSystem owner) => this.owner = owner;
            public float rateOverTime { get => owner.rate; set => owner.rate = value; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem owner;
            internal MainModule(ParticleSystem owner) => this.owner = owner;
            public Color startColor { get => owner.startColor; set => owner.startColor = value; }
        }
    }

    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public sealed class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public Vector3 centerOfMass;
        public float mass = 1f;
        public bool isKinematic;
        public int solverIterations = 6;
        public int solverVelocityIterations = 1;
        public RigidbodyInterpolation interpolation;
        public bool IsSleeping { get; private set; }

        public void WakeUp() => IsSleeping = false;

        // A plain solid body: the moment of inertia is taken as mass times one square metre.
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            // Impulse and VelocityChange are scaled by the time step here just like Force, unlike
            // Unity, where both change velocity at once, without the time step.
            angularVelocity += mode == ForceMode.Acceleration ? torque * Time.fixedDeltaTime : torque * (Time.fixedDeltaTime / mass);
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position)
        {
            velocity += force * (Time.fixedDeltaTime / mass);
            Vector3 arm = position - transform.TransformPoint(centerOfMass);
            angularVelocity += Vector3.Cross(arm, force) * (Time.fixedDeltaTime / mass);
        }

        internal void Step(float dt)
        {
            if (isKinematic) return;
            // No gravity, drag or collision acts on the body here, unlike Unity; velocity and
            // angular velocity change only through the Add calls or direct assignment.
            transform.position += velocity * dt;
            float degrees = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
            if (degrees > 0f) transform.rotation = Quaternion.AngleAxis(degrees, angularVelocity) * transform.rotation;
        }
    }

    public struct WheelFrictionCurve
    {
        public float stiffness;
    }

    public struct WheelHit
    {
        public Vector3 point;
    }

    public sealed class WheelCollider : Component
    {
        public float radius = 0.5f;
        public float suspensionDistance = 0.3f;
        public WheelFrictionCurve forwardFriction = new WheelFrictionCurve { stiffness = 1f };
        public WheelFrictionCurve sidewaysFriction = new WheelFrictionCurve { stiffness = 1f };
        public float SubstepSpeedThreshold { get; private set; }
        public int SubstepsBelow { get; private set; } = 1;
        public int SubstepsAbove { get; private set; } = 1;

        public void ConfigureVehicleSubsteps(float speedThreshold, int stepsBelowThreshold, int stepsAboveThreshold)
        {
            SubstepSpeedThreshold = speedThreshold;
            SubstepsBelow = stepsBelowThreshold;
            SubstepsAbove = stepsAboveThreshold;
        }

        // The ground is the plane at height 0, within reach of the wheel and its suspension.
        public bool isGrounded => transform.position.y <= radius + suspensionDistance;

        public bool GetGroundHit(out WheelHit hit)
        {
            Vector3 p = transform.position;
            hit = new WheelHit { point = new Vector3(p.x, 0f, p.z) };
            return isGrounded;
        }
    }

    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, Texture2D> assets = new Dictionary<string, Texture2D>(StringComparer.Ordinal);

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                bundle.assets[line] = new Texture2D { name = line };
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out Texture2D t) ? t as T : null;
        public string[] GetAllAssetNames() => assets.Keys.ToArray();
    }
}
