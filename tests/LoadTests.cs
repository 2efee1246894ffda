/*
 * Sets up the shared game for every test file and checks that the mod loads. Tests run one at a
 * time because they share static state: GameManager, ConnectionManager, Debug.History and the
 * Harmony patches. Start boots and returns a fresh Host that writes to TextWriter.Null. Class
 * registers a copy of the truck's vehicle properties under a new class name with some keys
 * replaced, which lets a test vary one setting.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using SELREFEN.Workmaster;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The host's start, once a process: Harmony patches stay applied and the mod keeps static state.
internal static class Game
{
    internal static readonly string ModFolder = Host.FindModFolder();

    /// <summary>
    /// The example AddOnLivery folder is loaded as well; the livery tests take their kit from it.
    /// </summary>
    internal static void Boot() => Host.Boot(ModFolder, new[] { Path.Combine(ModFolder, "example", "AddOnLivery") });

    internal static Host Start(string truckClass = Host.TruckClass)
    {
        Boot();
        return new Host(TextWriter.Null, truckClass);
    }

    // Another truck class: the truck's own vehicle properties with some changed.
    internal static string Class(string name, params (string key, string value)[] changes)
    {
        Boot();
        EntityClass.Add(name, typeof(EntitySELREFENWorkmaster));
        DynamicProperties props = new DynamicProperties();
        // Values are copied into a new DynamicProperties, so the changes below leave the base
        // truck class untouched.
        foreach (var pair in Vehicle.PropertiesByName[Host.TruckClass].Values) props.Values[pair.Key] = pair.Value;
        foreach (var (key, value) in changes) props.Values[key] = value;
        Vehicle.PropertiesByName[name] = props;
        return name;
    }

    /// <summary>
    /// A line counts if it contains the text anywhere, so tests put the entity id in the text to
    /// tie it to their own truck.
    /// </summary>
    internal static bool Logged(string text) => UnityEngine.Debug.History.Any(l => l.Contains(text));
}

public class LoadTests
{
    [Fact]
    public void InitModPatchesEveryClassCreatesOneControllerAndRegistersTheSpawnedTruck()
    {
        using Host host = Game.Start();
        // Counts the mod's types that carry HarmonyPatch, expects 11, and expects just as many
        // patched methods in total.
        int patchClasses = typeof(ModApi).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0);
        Assert.Equal(11, patchClasses);
        Assert.Equal(patchClasses, Harmony.GetAllPatchedMethods().Count());
        Assert.False(Game.Logged("Feature off on this game build"));
        Assert.True(Game.Logged("runtime loaded on V 2.4 (b7)"));

        // A second EnsureCreated after start still leaves a single controller.
        WorkmasterController.EnsureCreated();
        Assert.Single(Object.FindObjectsOfType<WorkmasterController>());

        // Once seated, the player's truck is the locally driven one, and its handling line has
        // been logged.
        host.Act("seat");
        Assert.Same(host.Truck, WorkmasterController.LocallyDrivenWorkmaster());
        Assert.True(Game.Logged("Entity " + host.Truck.entityId + " handling: steer side 1.80"));
    }
}
