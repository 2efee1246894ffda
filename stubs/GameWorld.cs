// Stand-in for the host game's world, game manager, locks, version constant, mods, config loading,
// localization and entity factory: the game can't be had here. Written from the mod's calls, plus the
// host-side calls that load a mod folder and spawn an entity of the class its Config/ names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public sealed class Mod
{
    public string Name = "";
    public string Path = "";
}

public static class ModManager
{
    private static readonly List<Mod> loaded = new List<Mod>();

    public static List<Mod> GetLoadedMods() => loaded;

    // Host side: lists a mod folder as loaded, named by its ModInfo.xml.
    public static Mod Load(string path)
    {
        string info = System.IO.Path.Combine(path, "ModInfo.xml");
        string name = File.Exists(info) ? XDocument.Load(info).Descendants("Name").Select(e => (string)e.Attribute("value")).FirstOrDefault() : null;
        Mod mod = new Mod { Name = name ?? System.IO.Path.GetFileName(path), Path = System.IO.Path.GetFullPath(path) };
        loaded.Add(mod);
        return mod;
    }

    // Host side: reads the mod's Config/: entity classes, vehicles and localization.
    public static void LoadConfig(Mod mod)
    {
        string config = System.IO.Path.Combine(mod.Path, "Config");
        foreach (XElement e in Elements(System.IO.Path.Combine(config, "entityclasses.xml"), "entity_class"))
        {
            EntityClass.Add((string)e.Attribute("name"), Type.GetType(PropertiesOf(e).GetString("Class"), true));
        }
        foreach (XElement e in Elements(System.IO.Path.Combine(config, "vehicles.xml"), "vehicle"))
        {
            Vehicle.PropertiesByName[(string)e.Attribute("name")] = PropertiesOf(e);
        }
        string text = System.IO.Path.Combine(config, "Localization.txt");
        if (File.Exists(text)) Localization.Load(File.ReadAllLines(text));
    }

    private static IEnumerable<XElement> Elements(string file, string name) =>
        File.Exists(file) ? XDocument.Load(file).Descendants(name) : Enumerable.Empty<XElement>();

    private static DynamicProperties PropertiesOf(XElement e)
    {
        DynamicProperties p = new DynamicProperties();
        foreach (XElement prop in e.Elements("property")) p.Values[(string)prop.Attribute("name")] = (string)prop.Attribute("value") ?? "";
        return p;
    }
}

public static class Localization
{
    private static readonly Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    // Host side: a table whose first line names the columns (Key, english); a line a key.
    public static void Load(IEnumerable<string> lines)
    {
        foreach (string line in lines.Skip(1))
        {
            int comma = line.IndexOf(',');
            if (comma > 0) texts[line.Substring(0, comma).Trim()] = line.Substring(comma + 1).Trim().Trim('"');
        }
    }

    public static string Get(string _key, bool _caseInsensitive = false) => texts.TryGetValue(_key, out string text) ? text : _key;
}

public sealed class EntityClass
{
    private static readonly Dictionary<string, EntityClass> list = new Dictionary<string, EntityClass>(StringComparer.Ordinal);
    public string Name;
    public int Id;
    public Type classType;

    public static void Add(string name, Type type) => list[name] = new EntityClass { Name = name, Id = list.Count + 1, classType = type };
    public static EntityClass Get(string name) => list[name];
}

public static class EntityFactory
{
    // Host side: an entity of the class Config/ names, on its model, in the world, set up and
    // post-initialised as the host spawns it.
    public static Entity CreateEntity(string className, GameObject model, World world, int entityId = 0)
    {
        EntityClass ec = EntityClass.Get(className);
        GameObject root = new GameObject(className);
        model.transform.SetParent(root.transform, false);
        Entity entity = (Entity)root.AddComponent(ec.classType);
        entity.entityClass = ec.Id;
        entity.EntityName = className;
        world.AddEntity(entity, entityId);
        if (entity is EntityVehicle v)
        {
            Vehicle.PropertiesByName.TryGetValue(className, out DynamicProperties props);
            v.Init(model.transform, props ?? new DynamicProperties(), 2000f);
            v.PostInit();
        }
        return entity;
    }
}

public sealed class World
{
    private readonly Dictionary<int, Entity> entities = new Dictionary<int, Entity>();
    private EntityPlayerLocal primaryPlayer;
    private int nextEntityId = 1;
    public readonly List<KeyValuePair<ItemStack, Vector3>> DroppedItems = new List<KeyValuePair<ItemStack, Vector3>>();

    public void AddEntity(Entity entity, int entityId = 0)
    {
        entity.entityId = entityId > 0 ? entityId : nextEntityId;
        nextEntityId = Math.Max(nextEntityId, entity.entityId + 1);
        entities[entity.entityId] = entity;
        if (entity is EntityPlayerLocal player) primaryPlayer = player;
    }

    public Entity GetEntity(int _id) => entities.TryGetValue(_id, out Entity e) && e != null ? e : null;
    public EntityPlayerLocal GetPrimaryPlayer() => primaryPlayer != null ? primaryPlayer : null;
}

public sealed class GameManager
{
    public static GameManager Instance;
    public readonly World World;

    public GameManager(World world)
    {
        World = world;
    }

    public static void ShowTooltip(EntityPlayerLocal _player, string _text, string _arg, string _sound)
    {
        _player.Tooltips.Add(_text);
        Console.WriteLine("[tooltip] " + _text);
    }

    // The world keeps the dropped stack where it can be seen.
    public void ItemDropServer(ItemStack _itemStack, Vector3 _dropPos, Vector3 _randomPosAdd, int _entityId, float _lifetime, bool _bDropPosIsRelativeToHead)
    {
        World.DroppedItems.Add(new KeyValuePair<ItemStack, Vector3>(_itemStack.Clone(), _dropPos + _randomPosAdd));
    }
}

public sealed class LockManager
{
    public static LockManager Instance;
    private readonly Dictionary<int, int> holders = new Dictionary<int, int>();

    // Host side: a player opening or closing an entity's storage.
    public void Lock(Entity entity, int playerId) => holders[entity.entityId] = playerId;
    public void Unlock(Entity entity) => holders.Remove(entity.entityId);

    // Held open by anyone other than the asker.
    public bool IsLockedServer(Entity _entity, int _playerId) => holders.TryGetValue(_entity.entityId, out int holder) && holder != _playerId;
}

public sealed class VersionInformation
{
    public readonly int Major, Minor, Build;

    public VersionInformation(int major, int minor, int build)
    {
        Major = major;
        Minor = minor;
        Build = build;
    }

    public string LongString => "V " + Major + "." + Minor + " (b" + Build + ")";
}

public static class Constants
{
    public static VersionInformation cVersionInformation = new VersionInformation(2, 4, 7);
}
