// The start: plays the host game's part and no more. It registers the host's items and cementMixer
// recipes, loads the mod from its folder the host's way, reads its Config/, spawns the truck on a
// minimal stand-in model (the model art is missing: only the named parts the mod looks up) beside a
// local player, and takes the player's actions from standard input, one a line (see `help`).
// Mod folders named on the command line are listed as loaded too, as the host does with its mods.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SELREFEN.Workmaster;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Runs one truck and one local player in the shared GameManager world. Boot has to run before the
/// constructor, which reads GameManager.Instance and looks up the registered items. Dispose tears
/// both down.
/// </summary>
public sealed class Host : IDisposable
{
    public const string TruckClass = "vehicleSELREFENWorkmaster";
    private const string Help = "actions: menu | choose N | seat | leave | radial | pick N | put ITEM N | close | storage | backpack"
        + " | wait SECONDS | drive THROTTLE [turbo] | brake on|off | lights on|off | zoom SCALE | camera | status"
        + " | livery ID [GLOSS] | save | load | help";
    /// <summary>
    /// Boot sets this once; a non-null value is what makes later Boot calls return at once.
    /// </summary>
    public static Mod Mod { get; private set; }
    public readonly EntitySELREFENWorkmaster Truck;
    public readonly EntityPlayerLocal Player;
    private readonly TextWriter output;
    /// <summary>
    /// Holds the bytes of the last "save", replaced on each save. It stays null until then, so
    /// "load" answers "nothing saved".
    /// </summary>
    private byte[] saved;

    public static void Main(string[] args)
    {
        // Boot comes first because the Host constructor needs the world and the item types that
        // Boot registers.
        Boot(FindModFolder(), args);
        using Host host = new Host(Console.Out);
        Console.WriteLine(Help);
        string line;
        // The loop ends when input runs out (ReadLine returns null), and the using then disposes
        // the host.
        while ((line = Console.ReadLine()) != null)
        {
            // Blank lines are skipped without an echo. Any other unknown word reaches the default
            // case in Act and prints the help.
            if (line.Trim().Length == 0) continue;
            Console.WriteLine("> " + line.Trim());
            host.Act(line);
        }
    }

    // The mod's own folder: the first one up from here that holds ModInfo.xml.
    public static string FindModFolder()
    {
        // Walks from the executable's folder through each parent; the root's Parent is null, which
        // ends the loop.
        for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "ModInfo.xml"))) return dir.FullName;
        }
        throw new DirectoryNotFoundException("no ModInfo.xml above " + AppContext.BaseDirectory);
    }

    // The host's start, once: its items and recipes, its game, then the mods.
    public static void Boot(string modPath, IEnumerable<string> addOns)
    {
        // A second call would add every recipe again, because CraftingManager.AddRecipe appends
        // without checking, and it would load the mods twice.
        if (Mod != null) return;
        foreach (string item in new[] { "cement", "gravel", "sand", "water", "tar", "concreteMix", "asphaltMix", "wood" })
        {
            // Every item gets a stack size of 100, so one bag slot holds up to 100 of it.
            ItemClass.Register(item, 100);
        }
        // The arguments are the product, the crafting seconds, then up to three ingredient name
        // and count pairs. The asphalt recipe passes a null third name, so it gets two
        // ingredients.
        CraftingManager.AddRecipe(Recipe("concreteMix", 10f, "cement", 2, "gravel", 2, "water", 1));
        CraftingManager.AddRecipe(Recipe("asphaltMix", 6f, "tar", 1, "gravel", 3, null, 0));
        Localization.Load(new[] { "Key,english", "entitycommand_drive,Drive", "entitycommand_storage,Open storage",
            "headlightsOn,Headlights on", "headlightsOff,Headlights off", "leaveSeat,Leave the seat" });
        // The world, the lock manager and the server-side connection are set up before the mod
        // loads, so its init finds them in place.
        GameManager.Instance = new GameManager(new World());
        LockManager.Instance = new LockManager();
        ConnectionManager connection = new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
        connection.IsServer = true;
        connection.Game = GameManager.Instance;
        ConnectionManager.Instance = connection;
        // Only this folder's mod is kept and gets InitMod and LoadConfig; the add-ons on the
        // command line are only loaded. The config is read after InitMod has run.
        Mod = ModManager.Load(modPath);
        foreach (string addOn in addOns) ModManager.Load(addOn);
        new ModApi().InitMod(Mod);
        ModManager.LoadConfig(Mod);
    }

    private static Recipe Recipe(string product, float seconds, string a, int aCount, string b, int bCount, string c, int cCount)
    {
        // An unregistered product name yields type 0 from GetItem. The "cementMixer" area ties the
        // recipe to that crafting area.
        Recipe recipe = new Recipe { itemValueType = ItemClass.GetItem(product).type, craftingArea = "cementMixer", craftingTime = seconds };
        // Pairs with a null name are dropped, together with their counts.
        foreach ((string name, int count) in new[] { (a, aCount), (b, bCount), (c, cCount) }.Where(p => p.Item1 != null))
        {
            recipe.ingredients.Add(new ItemStack(ItemClass.GetItem(name), count));
        }
        return recipe;
    }

    public Host(TextWriter output, string truckClass = TruckClass)
    {
        this.output = output;
        Truck = SpawnTruck(GameManager.Instance.World, truckClass);
        Player = SpawnPlayer(GameManager.Instance.World);
        // The player stands 3 units along negative x from the truck, beside it and not in the
        // seat.
        Player.transform.position = Truck.transform.position + new Vector3(-3f, 0f, 0f);
        // The player gets 20 each of five items, one slot per item in the 8-slot bag; sand and the
        // two mixes are not given.
        foreach (string item in new[] { "cement", "gravel", "water", "tar", "wood" })
        {
            Player.bag.AddItem(new ItemStack(ItemClass.GetItem(item), 20));
        }
        // A host runs frames from the spawn, so the mod binds the truck before a player can act.
        PlayerLoop.Run(PlayerLoop.FrameSeconds);
    }

    public static EntitySELREFENWorkmaster SpawnTruck(World world, string truckClass = TruckClass, int entityId = 0)
    {
        // The explicit cast throws if the factory builds some other class for truckClass.
        return (EntitySELREFENWorkmaster)EntityFactory.CreateEntity(truckClass, BuildModel(), world, entityId);
    }

    /// <summary>
    /// SetParent with false keeps the given coordinates local to the parent. A renderer is added
    /// only when materials are given, so parts without materials, such as the needles, are found by
    /// Status through Transform, not Renderer.
    /// </summary>
    private static Transform Part(Transform parent, string name, float x, float y, float z, params Material[] materials)
    {
        Transform part = new GameObject(name).transform;
        part.SetParent(parent, false);
        part.localPosition = new Vector3(x, y, z);
        if (materials.Length > 0) part.gameObject.AddComponent<Renderer>().sharedMaterials = materials;
        return part;
    }

    /// <summary>
    /// Emission starts black. A texture name sets both the main texture and a bump map named with
    /// "_N" appended. A negative gloss leaves _Glossiness unset, which the livery report checks
    /// with HasProperty.
    /// </summary>
    private static Material Mat(string name, string texture = null, float gloss = -1f)
    {
        Material m = new Material(name);
        m.SetColor("_EmissionColor", new Color(0f, 0f, 0f));
        if (texture != null)
        {
            m.SetTexture("_MainTex", new Texture2D { name = texture });
            m.SetTexture("_BumpMap", new Texture2D { name = texture + "_N" });
        }
        if (gloss >= 0f) m.SetFloat("_Glossiness", gloss);
        return m;
    }

    // The truck's stand-in model: the parts the mod looks up by name, and four wheels.
    private static GameObject BuildModel()
    {
        Transform model = new GameObject("Model").transform;
        // The three body materials keep this order, and "livery" prints them in it.
        Part(model, "Body", 0f, 1.5f, 0f, Mat("BW_WM_Paint", "WM_Body", 0.4f), Mat("BW_WM_Chassis", "WM_Chassis", 0.3f), Mat("BW_WM_Lamp", "WM_Lamp"));
        Part(model, "Lamps", 0f, 1f, 0f, Mat("BW_WM_Lamp_Red"), Mat("BW_WM_LampWhite"), Mat("BW_WM_LampReverse"), Mat("BW_WM_Amber"));
        Transform dash = Part(model, "Dash", -0.45f, 1.6f, 2.2f, Mat("BW_WM_IntGauge"));
        foreach (string needle in new[] { "speedo", "tach", "fuel", "air", "oil", "temp", "volts", "turbo" })
        {
            Part(dash, "ri_needle_" + needle, 0f, 0f, 0f);
        }
        // The drum hangs under a mount; Status reports the drum's local rotation as its angle from
        // identity.
        Transform mount = Part(model, "DrumMount", 0f, 2.2f, -1.5f);
        Part(mount, "wm_mixer_drum", 0f, 0f, 0f, Mat("BW_WM_Mixer_Paint", "WM_Drum", 0.5f));
        Part(mount, "wm_mixer_drumaxis", 0f, 0.6f, -2.4f);
        foreach (string side in new[] { "L", "R" })
        {
            // Left lenses sit at x -0.9 and right at 0.9, and the second lens of each side at 60%
            // of that, ±0.54.
            float x = side == "L" ? -0.9f : 0.9f;
            Part(model, "rm_taillens_" + side + "_0", x, 1f, -4f);
            Part(model, "rm_taillens_" + side + "_2", x * 0.6f, 1f, -4f);
        }
        // The three seat parts share one position and material; "camera" reports each one's
        // renderer, found by the "ri_seat" prefix.
        foreach (string seat in new[] { "ri_seat_back_L", "ri_seat_headrest_L", "ri_seat_seal_L" })
        {
            Part(model, seat, -0.45f, 1.3f, 1.5f, Mat("BW_WM_Seat", "WM_Seat"));
        }
        Part(model, "WorkmasterExhaust", 1f, 3f, 1.8f).gameObject.AddComponent<ParticleSystem>();
        // Front wheels go under "Steer" + name and rear wheels under "Axle" + name.
        // EntityVehicle.Init makes a wheel steer only when its collider's parent name starts with
        // "Steer", so only FL and FR steer.
        foreach ((string name, float x, float z) in new[] { ("FL", -1f, 2.5f), ("FR", 1f, 2.5f), ("RL", -1f, -2.5f), ("RR", 1f, -2.5f) })
        {
            Transform mountPoint = Part(model, name[0] == 'F' ? "Steer" + name : "Axle" + name, x, 0.65f, z);
            Part(mountPoint, "wheel" + name, 0f, 0f, 0f).gameObject.AddComponent<WheelCollider>();
        }
        return model.gameObject;
    }

    private static EntityPlayerLocal SpawnPlayer(World world)
    {
        EntityPlayerLocal player = new GameObject("Player").AddComponent<EntityPlayerLocal>();
        Transform body = Part(player.transform, "Body", 0f, 0f, 0f, Mat("Player_Skin"));
        player.emodel = body.gameObject.AddComponent<EModel>();
        player.emodel.HeadBone = Part(body, "Head", 0f, 0.55f, 0f);
        Transform eye = Part(player.transform, "Camera", 0f, 0.6f, 0f);
        player.playerCamera = eye.gameObject.AddComponent<Camera>();
        player.vp_FPCamera = eye.gameObject.AddComponent<vp_FPCamera>();
        player.playerUI = new LocalPlayerUI(player);
        world.AddEntity(player);
        return player;
    }

    private void Say(string text) => output.WriteLine(text);

    /// <summary>
    /// Two decimals in the invariant culture, e.g. 1.5 gives "1.50" whatever the machine's locale.
    /// </summary>
    private static string F(float f) => f.ToString("0.00", CultureInfo.InvariantCulture);

    public void Act(string line)
    {
        // Empty entries are removed, so repeated spaces still split into words; arg is "" when
        // there is no second word.
        string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string arg = w.Length > 1 ? w[1] : "";
        // A missing or unparsable second word gives 0. So "choose" alone picks entry 0, "wait"
        // alone waits 0 s, and "zoom" alone sets the scale to 0.
        float number = w.Length > 1 && float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : 0f;
        switch (w.Length == 0 ? "" : w[0].ToLowerInvariant())
        {
            case "menu":
                // The indexes are positions in the list left after AllowActivationCommand filters
                // it. "choose" rebuilds that list, so an index matches only while the truck's
                // state is unchanged.
                List<EntityActivationCommand> menu = Truck.GetActivationCommands(Player);
                for (int i = 0; i < menu.Count; i++) Say("  [" + i + "] " + Localization.Get("entitycommand_" + menu[i].commandId));
                break;
            case "choose":
                List<EntityActivationCommand> offered = Truck.GetActivationCommands(Player);
                if ((int)number >= offered.Count) Say("no such entry");
                else Truck.OnEntityActivated(offered[(int)number], Player);
                break;
            case "seat":
                // This attaches directly, skipping the menu's check that hides "drive" while the
                // truck already has a driver.
                Player.AttachToEntity(Truck);
                Say("seated in the driver's seat");
                break;
            case "leave":
                Player.Detach();
                Say("left the seat");
                break;
            case "radial":
                if (Player.AttachedToEntity == null)
                {
                    Say("the seated menu opens only in the seat");
                    break;
                }
                Player.playerUI.radial.SetupMenuData();
                List<XUiC_Radial.Entry> entries = Player.playerUI.radial.Entries;
                for (int i = 0; i < entries.Count; i++) Say("  [" + i + "] " + entries[i].Text);
                break;
            case "pick":
                // Picks from the entries built by the last SetupMenuData, that is, by the last
                // "radial".
                if ((int)number >= Player.playerUI.radial.Entries.Count) Say("no such entry");
                else Player.playerUI.radial.Pick((int)number);
                break;
            case "put":
                // The count comes from the third word, or 1 when it is missing or not an integer.
                Put(arg, w.Length > 2 && int.TryParse(w[2], out int count) ? count : 1);
                break;
            case "close":
                Player.playerUI.CloseStorage();
                Say("storage closed");
                break;
            case "storage":
                Say("  storage: " + Show(Truck.bag));
                break;
            case "backpack":
                Say("  backpack: " + Show(Player.bag));
                if (GameManager.Instance.World.DroppedItems.Count > 0)
                {
                    Say("  on the ground: " + string.Join(", ", GameManager.Instance.World.DroppedItems.Select(d => d.Key + " at " + d.Value)));
                }
                break;
            case "wait":
                PlayerLoop.Run(number);
                Say("waited " + number.ToString(CultureInfo.InvariantCulture) + " s");
                break;
            case "drive":
                // The throttle is clamped to [-1, 1], e.g. "drive 3" gives 1.00. Turbo needs the
                // exact lowercase word "turbo". In FixedUpdate, a throttle against the direction
                // of roll above 0.5 m/s brakes.
                Truck.movementInput.moveForward = Mathf.Clamp(number, -1f, 1f);
                Truck.movementInput.running = w.Length > 2 && w[2] == "turbo";
                Say("throttle " + F(Truck.movementInput.moveForward) + (Truck.movementInput.running ? " with turbo" : ""));
                break;
            case "brake":
                // Only the exact word "on" sets the brake; any other word releases it, though the
                // echo repeats the word as typed.
                Truck.movementInput.jump = arg == "on";
                Say("brake " + arg);
                break;
            case "lights":
                Truck.IsHeadlightOn = arg == "on";
                Say("headlights " + arg);
                break;
            case "zoom":
                // This static scale is shared by every vehicle, and GetCameraOffset multiplies (0,
                // 2, -9) by it, so zoom 0.5 gives (0, 1, -4.5). One frame is run so a seated
                // driver's DrivingOffset is updated before "camera" reads it.
                EntityVehicle.cameraDistScale = number;
                PlayerLoop.Run(PlayerLoop.FrameSeconds);
                Say("camera zoom " + F(number));
                break;
            case "camera":
                Say("  camera: near clip " + F(Player.playerCamera.nearClipPlane) + ", eye " + Player.vp_FPCamera.DrivingPosition
                    + ", offset " + Player.vp_FPCamera.DrivingOffset + ", body " + (Player.emodel.visible ? "shown" : "hidden")
                    + ", seat meshes " + string.Join("/", Truck.GetComponentsInChildren<Renderer>(true).Where(r => r.name.StartsWith("ri_seat")).Select(r => r.enabled ? "shown" : "hidden")));
                break;
            case "status":
                Status();
                break;
            case "livery":
                // The gloss override is set to "" when no third word is given, so a gloss from an
                // earlier livery does not carry over. One frame runs before the body materials are
                // printed.
                Truck.vehicle.itemValue.SetPropertyOverride("BwLivery", arg);
                Truck.vehicle.itemValue.SetPropertyOverride("BwLiveryGloss", w.Length > 2 ? w[2] : "");
                Truck.vehicle.SetColors();
                PlayerLoop.Run(PlayerLoop.FrameSeconds);
                Renderer body = Truck.GetComponentsInChildren<Renderer>(true).First(r => r.name == "Body");
                Say("  body: " + string.Join(", ", body.sharedMaterials.Select(m => m.name + " " + m.GetTexture("_MainTex")?.name
                    + (m.HasProperty("_Glossiness") ? " gloss " + F(m.GetFloat("_Glossiness")) : ""))));
                break;
            case "save":
                MemoryStream stream = new MemoryStream();
                // Writes through the truck's virtual Write in persistency mode; the base part is
                // position, headlight state and fuel level.
                Truck.Write(new PooledBinaryWriter(stream), StreamModeWrite.Persistency);
                saved = stream.ToArray();
                Say("saved " + saved.Length + " bytes");
                break;
            case "load":
                if (saved == null)
                {
                    Say("nothing saved");
                    break;
                }
                // Reads back as version 1, which restores the truck to the saved position and
                // values.
                Truck.Read(1, new PooledBinaryReader(new MemoryStream(saved)), StreamModeRead.Persistency);
                Say("loaded: mixer " + (Truck.MixerOn ? "on" : "off") + ", mode " + Truck.MixerMode);
                break;
            default:
                Say(Help);
                break;
        }
    }

    // Drops the stack on the truck's storage window, opened first as the vehicle menu does.
    private void Put(string item, int count)
    {
        ItemValue type = ItemClass.GetItem(item);
        // DecItem removes from the last slot back and returns how many it got. "put tar 30" with
        // 20 in the bag moves 20, and an unknown item yields type 0 and removes nothing.
        int taken = Player.bag.DecItem(type, count);
        if (taken == 0)
        {
            Say("the backpack has no " + item);
            return;
        }
        // An already open storage window is reused; otherwise the truck's window is opened first.
        if (Player.playerUI.storage == null) Player.playerUI.OpenStorage(Truck);
        bool put = Player.playerUI.storage.Drop(new ItemStack(type, taken));
        // A refused stack goes back into the backpack, so the items taken are not lost.
        if (!put) Player.bag.AddItem(new ItemStack(type, taken));
        Say(put ? "put " + taken + " " + item + " into the storage" : "the storage did not take " + item);
    }

    private static string Show(Bag bag)
    {
        string[] stacks = bag.itemGrid.items.Where(s => !s.IsEmpty()).Select(s => s.ToString()).ToArray();
        return stacks.Length == 0 ? "(empty)" : string.Join(", ", stacks);
    }

    private void Status()
    {
        Renderer[] renderers = Truck.GetComponentsInChildren<Renderer>(true);
        Transform drum = renderers.First(r => r.name == "wm_mixer_drum").transform;
        Say("  speed " + F(Truck.vehicleRB.velocity.magnitude) + " m/s, mixer " + (Truck.MixerOn ? "on" : "off")
            + ", drum turned " + F(Quaternion.Angle(drum.localRotation, Quaternion.identity)) + " deg, steer max "
            + F(Truck.vehicle.steerAngleMax) + " deg, centre of mass y " + F(Truck.vehicleRB.centerOfMass.y));
        // Each distinct material with its emission keyword on is listed with the red channel of
        // its emission colour.
        Say("  lamps: " + string.Join(", ", renderers.SelectMany(r => r.sharedMaterials).Where(m => m.IsKeywordEnabled("_EMISSION"))
            .Distinct().Select(m => m.name + " " + F(m.GetColor("_EmissionColor").r))));
        Light[] lights = Truck.GetComponentsInChildren<Light>(true);
        Say("  rear lights: " + string.Join(", ", lights.Select(l => l.name + " " + (l.enabled ? "on " + F(l.intensity) : "off"))));
        // Substring(10) strips the 10-character "ri_needle_" prefix, leaving e.g. "speedo".
        Say("  needles: " + string.Join(", ", Truck.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("ri_needle_"))
            .Select(t => t.name.Substring(10) + " " + F(Quaternion.Angle(t.localRotation, Quaternion.identity)))));
        // This takes the first particle system under the truck; the exhaust is the only one the
        // model builds.
        ParticleSystem exhaust = Truck.GetComponentsInChildren<ParticleSystem>(true)[0];
        Say("  exhaust: " + (exhaust.isPlaying ? "playing" : "stopped") + ", rate " + F(exhaust.EmissionRate) + ", colour " + exhaust.StartColor);
        Say("  wheels: " + string.Join(", ", Truck.wheels.Select(wh => wh.wheelC.name + " side " + F(wh.wheelC.sidewaysFriction.stiffness)
            + " forward " + F(wh.wheelC.forwardFriction.stiffness))));
    }

    public void Dispose()
    {
        // Detaching first unparents the player from the truck, so destroying the truck does not
        // also destroy the player as its child.
        Player.Detach();
        Player.playerUI.CloseStorage();
        Object.Destroy(Truck.gameObject);
        Object.Destroy(Player.gameObject);
    }
}
