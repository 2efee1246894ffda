// Stand-in for the host game's entities, vehicles and players: the game can't be had here. Written
// from the mod's calls, plus the host-side calls that drive them: the activation-command flow with
// its built-in "drive" and "storage" commands, seating, the vehicle's readings and brakes, the camera
// offset asked every frame of the local driver, and the vehicle's own save data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum StreamModeWrite { Persistency, ToClient }

public enum StreamModeRead { Persistency, FromServer }

public class PooledBinaryWriter : BinaryWriter
{
    public PooledBinaryWriter(Stream output) : base(output) { }
}

public class PooledBinaryReader : BinaryReader
{
    public PooledBinaryReader(Stream input) : base(input) { }
}

public class Entity : MonoBehaviour
{
    public int entityId;
    public int entityClass;
    public bool isEntityRemote;
    public bool IsDeadNow;

    public string EntityName { get; set; } = "";
    public bool IsDead() => IsDeadNow;
    public Vector3 GetPosition() => transform.position;
}

public class EntityPlayer : Entity
{
}

// The body model of a player: the renderers under it and its head bone.
public sealed class EModel : MonoBehaviour
{
    public Transform HeadBone;
    public bool visible = true;

    public Transform GetHeadTransform() => HeadBone;

    public void SetVisible(bool show, bool includeChildren)
    {
        visible = show;
        foreach (Renderer r in includeChildren ? GetComponentsInChildren<Renderer>(true) : new[] { GetComponent<Renderer>() })
        {
            if (r != null) r.enabled = show;
        }
    }
}

public sealed class vp_FPCamera : MonoBehaviour
{
    public Vector3 DrivingPosition;
    public Vector3 DrivingOffset;
}

public class EntityPlayerLocal : EntityPlayer
{
    // The driver's seat of the stand-in's vehicles, in vehicle space.
    public static readonly Vector3 SeatPosition = new Vector3(-0.45f, 1.2f, 1.6f);
    public EModel emodel;
    public vp_FPCamera vp_FPCamera;
    public Camera playerCamera;
    public Bag bag = new Bag(8);
    public LocalPlayerUI playerUI;
    public readonly List<string> Tooltips = new List<string>();

    public EntityVehicle AttachedToEntity { get; private set; }

    public void AttachToEntity(EntityVehicle vehicle)
    {
        AttachedToEntity = vehicle;
        vehicle.Driver = this;
        transform.SetParent(vehicle.transform, false);
        transform.localPosition = SeatPosition;
        transform.localRotation = Quaternion.identity;
    }

    // Leaves the seat and steps out beside the vehicle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detach()
    {
        if (AttachedToEntity == null) return;
        AttachedToEntity.Driver = null;
        transform.SetParent(null, true);
        transform.position += Vector3.up * -1f + transform.rotation * new Vector3(-1.5f, 0f, 0f);
        AttachedToEntity = null;
    }
}

public sealed class EntityActivationCommand
{
    public string commandId;
    public string icon;

    public EntityActivationCommand(string commandId, string icon)
    {
        this.commandId = commandId;
        this.icon = icon;
    }
}

public sealed class MovementInput
{
    public float moveForward;
    public bool running;
    public bool jump;
}

public sealed class DynamicProperties
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.Ordinal);

    public string GetString(string name) => Values.TryGetValue(name, out string v) ? v : "";
}

public class Vehicle
{
    // Host side: the properties of Config/vehicles.xml, by vehicle name.
    public static readonly Dictionary<string, DynamicProperties> PropertiesByName = new Dictionary<string, DynamicProperties>(StringComparer.Ordinal);
    public DynamicProperties Properties;
    public EntityVehicle entity;
    public ItemValue itemValue;
    public float steerAngleMax;
    public float CurrentForwardVelocity;
    public float CurrentMotorTorquePercent;
    public float CurrentSteeringPercent;
    public float FuelLevel = 0.8f;

    public float GetFuelPercent() => FuelLevel;

    // The host repaints from the item value; the stand-in's vehicles have no paint of their own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetColors()
    {
    }
}

public class EntityVehicle : Entity
{
    private const int StorageSlots = 12;
    private const float BrakeDeceleration = 6f;
    public static float cameraDistScale = 1f;
    public Vehicle vehicle;
    public Rigidbody vehicleRB;
    public Wheel[] wheels;
    public Bag bag;
    public MovementInput movementInput = new MovementInput();
    public Transform ModelTransform;
    public EntityPlayerLocal Driver;
    public bool IsHeadlightOn { get; set; }
    public bool HasDriver => Driver != null;
    public bool IsEngineRunning => HasDriver && vehicle != null && vehicle.FuelLevel > 0f;
    public int BagChanges { get; private set; }

    public class Wheel
    {
        public WheelCollider wheelC;
        public Transform steerT;
        public float sideStiffnessBase;
        public float forwardStiffnessBase;
        public WheelFrictionCurve sideFriction;
        public WheelFrictionCurve forwardFriction;
    }

    // Host side: binds the model's parts. A wheel steers when its collider sits under a transform
    // whose name starts with "Steer".
    public void Init(Transform model, DynamicProperties properties, float mass)
    {
        ModelTransform = model;
        vehicleRB = gameObject.AddComponent<Rigidbody>();
        vehicleRB.mass = mass;
        vehicle = new Vehicle { Properties = properties, entity = this, itemValue = ItemClass.GetItem(EntityName) };
        vehicle.steerAngleMax = float.TryParse(properties.GetString("steerAngleMax"), out float max) ? max : 35f;
        bag = new Bag(StorageSlots);
        wheels = GetComponentsInChildren<WheelCollider>(true).Select(c => new Wheel
        {
            wheelC = c,
            steerT = c.transform.parent != null && c.transform.parent.name.StartsWith("Steer", StringComparison.Ordinal) ? c.transform.parent : null,
            sideStiffnessBase = c.sidewaysFriction.stiffness,
            forwardStiffnessBase = c.forwardFriction.stiffness,
            sideFriction = c.sidewaysFriction,
            forwardFriction = c.forwardFriction
        }).ToArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PostInit()
    {
        vehicleRB.WakeUp();
        vehicle.SetColors();
    }

    public EntityPlayerLocal GetAttachedPlayerLocal() => Driver;

    // The host's orbit camera behind the vehicle, scaled by the zoom.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCameraOffset(EntityPlayerLocal player) => new Vector3(0f, 2f, -9f) * cameraDistScale;

    // The host marks the storage changed, for saving and for its sync.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBagModified() => BagChanges++;

    public virtual void Write(PooledBinaryWriter writer, StreamModeWrite streamMode)
    {
        Vector3 p = transform.position;
        writer.Write(p.x);
        writer.Write(p.y);
        writer.Write(p.z);
        writer.Write(IsHeadlightOn);
        writer.Write(vehicle.FuelLevel);
    }

    public virtual void Read(byte version, PooledBinaryReader reader, StreamModeRead streamMode)
    {
        transform.position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        IsHeadlightOn = reader.ReadBoolean();
        vehicle.FuelLevel = reader.ReadSingle();
    }

    // Host side: what the vehicle menu (hold E) shows, in the host's own order of calls.
    public List<EntityActivationCommand> GetActivationCommands(EntityPlayerLocal player)
    {
        List<EntityActivationCommand> commands = new List<EntityActivationCommand>();
        InitLocalActivationCommands(commands.Add);
        ReorderActivationCommands(commands);
        return commands.Where(c => AllowActivationCommand(c.commandId.AsSpan(), player)).ToList();
    }

    public virtual void InitLocalActivationCommands(Action<EntityActivationCommand> _addCallback)
    {
        _addCallback(new EntityActivationCommand("drive", "drive"));
        _addCallback(new EntityActivationCommand("storage", "loot_sack"));
    }

    public virtual void ReorderActivationCommands(List<EntityActivationCommand> _commands)
    {
    }

    public virtual bool AllowActivationCommand(ReadOnlySpan<char> _commandName, EntityPlayerLocal _playerFocusing)
    {
        if (CommandIs(_commandName, "drive")) return !HasDriver;
        return CommandIs(_commandName, "storage");
    }

    public virtual void OnEntityActivated(EntityActivationCommand _command, EntityPlayerLocal _playerFocusing)
    {
        if (CommandIs(_command.commandId, "drive")) _playerFocusing.AttachToEntity(this);
        else if (CommandIs(_command.commandId, "storage")) _playerFocusing.playerUI.OpenStorage(this);
    }

    public static bool CommandIs(ReadOnlySpan<char> commandName, string command) => commandName.SequenceEqual(command.AsSpan());

    // Moves the command to just after the anchor; with either missing the list stays as it is.
    public static void MoveActivationCommandAfter(List<EntityActivationCommand> commands, string command, string anchor)
    {
        int from = commands.FindIndex(c => c.commandId == command);
        if (from < 0 || commands.FindIndex(c => c.commandId == anchor) < 0) return;
        EntityActivationCommand moved = commands[from];
        commands.RemoveAt(from);
        commands.Insert(commands.FindIndex(c => c.commandId == anchor) + 1, moved);
    }

    private void Update()
    {
        if (vehicle == null || isEntityRemote) return;
        vehicle.CurrentForwardVelocity = Vector3.Dot(vehicleRB.velocity, transform.forward);
        vehicle.CurrentMotorTorquePercent = IsEngineRunning ? movementInput.moveForward : 0f;
        if (Driver == null || Driver.vp_FPCamera == null) return;
        Driver.vp_FPCamera.DrivingPosition = transform.TransformPoint(new Vector3(0f, 2.5f, 0f));
        Driver.vp_FPCamera.DrivingOffset = GetCameraOffset(Driver);
    }

    // The host's brakes: the brake key, or a throttle against the way the vehicle rolls.
    private void FixedUpdate()
    {
        if (vehicleRB == null || isEntityRemote) return;
        float along = Vector3.Dot(vehicleRB.velocity, transform.forward);
        bool braking = movementInput.jump || (Math.Abs(along) > 0.5f && movementInput.moveForward * along < 0f);
        if (!braking) return;
        float speed = vehicleRB.velocity.magnitude;
        float slowed = Mathf.MoveTowards(speed, 0f, BrakeDeceleration * Time.fixedDeltaTime);
        vehicleRB.velocity = speed > 0f ? vehicleRB.velocity * (slowed / speed) : Vector3.zero;
    }
}

public class EntityVJeep : EntityVehicle
{
}
