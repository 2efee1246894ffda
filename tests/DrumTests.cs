/*
 * Runs the truck's drum storage and mixer through a started host: which items the truck's bag
 * takes or refuses, where refused or swept stacks go, when concrete or asphalt batches appear, and
 * what the mixer logs while it runs or waits. Each test owns a Host through using, drives it with
 * text commands through Act, then checks bag counts, tooltips, dropped items and Debug.History.
 * Both helpers resolve items by name through ItemClass.GetItem, so stacks and counts refer to the
 * same item. ClientDoesNotMix flips the shared ConnectionManager.Instance to client and sets it
 * back in finally, so a failing wait does not leave later tests on a client.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class DrumTests
{
    private static ItemStack Stack(string item, int count) => new ItemStack(ItemClass.GetItem(item), count);
    private static int Count(Bag bag, string item) => bag.GetItemCount(ItemClass.GetItem(item));

    [Fact]
    public void StorageRefusesWhatNoMixerRecipeUsesOnEveryPathAndTheBackpackKeepsIt()
    {
        using Host host = Game.Start();
        host.Act("wait 2");
        host.Act("put wood 5");
        host.Act("put wood 5");
        // 20 is the backpack's starting wood, as the swept-stack test's 20 + 4 = 24 shows, so both
        // puts of 5 were refused; had they gone through, 10 would be left.
        Assert.Equal(20, Count(host.Player.bag, "wood"));
        // Two refused puts give a single tooltip.
        Assert.Single(host.Player.Tooltips);
        Assert.Equal("The drum takes only what it mixes.", host.Player.Tooltips[0]);

        Bag bag = host.Truck.bag;
        // SetSlot bypasses the bag's checks, so slot 0 holds wood that none of the four paths
        // below would accept.
        bag.SetSlot(0, Stack("wood", 1));
        Assert.False(bag.AddItem(Stack("wood", 3)));
        Assert.Equal((false, false), bag.TryStackItem(0, Stack("wood", 3)));
        Assert.False(bag.CanStack(Stack("wood", 3)));
        Assert.False(bag.CanTakeItem(Stack("wood", 3)));
        Assert.Equal(1, Count(bag, "wood"));
        // One log line for four refusals. The trailing space after the id keeps entity 12 from
        // matching a line about entity 123.
        Assert.Single(Debug.History, l => l.Contains("refused wood on entity " + host.Truck.entityId + " "));
        // Clone gives the slot its own empty stack rather than the shared ItemStack.Empty
        // instance.
        bag.SetSlot(0, ItemStack.Empty.Clone());

        // This wait 2 separates the first refusals from the last put of wood, which then adds a
        // second tooltip.
        host.Act("wait 2");
        host.Act("put cement 5");
        Assert.Equal(5, Count(bag, "cement"));
        // The refusal is the drum's own: the backpack still takes more wood.
        Assert.True(host.Player.bag.CanTakeItem(Stack("wood", 3)));
        Assert.True(host.Player.bag.AddItem(Stack("wood", 3)));
        host.Act("put wood 1");
        Assert.Equal(2, host.Player.Tooltips.Count);
    }

    [Fact]
    public void SweptStackComesBackToTheBackpackOnTheNextTick()
    {
        using Host host = Game.Start();
        host.Truck.bag.SetSlot(3, Stack("wood", 4));
        host.Truck.SetBagModified();
        // The wood is gone from the drum as soon as the bag is marked modified, and after 0.1 s
        // the backpack holds 20 + 4 = 24.
        Assert.Equal(0, Count(host.Truck.bag, "wood"));
        host.Act("wait 0.1");
        Assert.Equal(24, Count(host.Player.bag, "wood"));
    }

    [Fact]
    public void GiveBackDropsAtThePlayerWhenTheBackpackIsFullElseAboveTheTruck()
    {
        using Host host = Game.Start();
        World world = GameManager.Instance.World;
        // 80 wood and 800 sand fill the backpack, so the 2 swept wood cannot go there and are
        // dropped one metre above the player.
        host.Player.bag.AddItem(Stack("wood", 80));
        host.Player.bag.AddItem(Stack("sand", 800));
        host.Truck.bag.SetSlot(0, Stack("wood", 2));
        host.Truck.SetBagModified();
        host.Act("wait 0.1");
        Assert.Equal(2, world.DroppedItems.Last().Key.count);
        Assert.Equal(host.Player.GetPosition() + Vector3.up, world.DroppedItems.Last().Value);

        // With the player gone, the next swept stack drops two metres above the truck instead.
        Object.Destroy(host.Player.gameObject);
        host.Truck.bag.SetSlot(0, Stack("wood", 1));
        host.Truck.SetBagModified();
        host.Act("wait 0.1");
        Assert.Equal(1, world.DroppedItems.Last().Key.count);
        Assert.Equal(host.Truck.GetPosition() + Vector3.up * 2f, world.DroppedItems.Last().Value);
    }

    [Fact]
    public void ConcreteMixesAfterTheSpinUpOnTheFourthPassAndCarriesTheRest()
    {
        using Host host = Game.Start();
        host.Truck.bag.AddItem(Stack("cement", 4));
        host.Truck.bag.AddItem(Stack("gravel", 4));
        host.Truck.bag.AddItem(Stack("water", 2));
        host.Truck.bag.AddItem(Stack("tar", 2));
        host.Act("choose 1");
        host.Act("wait 14.5");
        Assert.Equal(0, Count(host.Truck.bag, "concreteMix"));
        host.Act("wait 1");
        Assert.Equal(1, Count(host.Truck.bag, "concreteMix"));
        // Cement goes from 4 to 2, so one concrete batch uses 2 cement and the second batch
        // empties it.
        Assert.Equal(2, Count(host.Truck.bag, "cement"));
        // 2 s carried over: the second batch comes three passes later, not four.
        host.Act("wait 9");
        Assert.Equal(2, Count(host.Truck.bag, "concreteMix"));
        Assert.Equal(0, Count(host.Truck.bag, "asphaltMix"));
        // While the mixer runs, the menu is drive, stop, storage, so choose 1 stops it and the
        // stop line reports the 2 batches made.
        host.Act("menu");
        host.Act("choose 1");
        host.Act("wait 0.1");
        Assert.True(Game.Logged("Mixer on entity " + host.Truck.entityId + " stopped after 2 batches"));
    }

    [Fact]
    public void AsphaltModeMixesTheAsphaltRecipe()
    {
        using Host host = Game.Start();
        host.Truck.bag.AddItem(Stack("tar", 2));
        host.Truck.bag.AddItem(Stack("gravel", 6));
        host.Truck.bag.AddItem(Stack("cement", 4));
        host.Truck.bag.AddItem(Stack("water", 2));
        host.Act("choose 2");
        host.Act("wait 9.5");
        Assert.Equal(1, Count(host.Truck.bag, "asphaltMix"));
        Assert.Equal(0, Count(host.Truck.bag, "concreteMix"));
        // Tar goes from 2 to 1, so one asphalt batch uses a single tar; the cement and water for
        // concrete stay unmixed in asphalt mode.
        Assert.Equal(1, Count(host.Truck.bag, "tar"));
    }

    [Theory]
    [InlineData("locked", "someone has its storage open")]
    [InlineData("full", "no room in the storage for concreteMix")]
    [InlineData("short", "nothing to mix for concrete")]
    public void MixerWaitsAndSaysWhy(string why, string reason)
    {
        using Host host = Game.Start();
        // 1000 cement fills the storage for the "full" case; the "short" case gets cement alone,
        // without gravel or water.
        host.Truck.bag.AddItem(Stack("cement", why == "full" ? 1000 : 4));
        if (why != "short")
        {
            host.Truck.bag.AddItem(Stack("gravel", 4));
            host.Truck.bag.AddItem(Stack("water", 2));
        }
        // For "locked", the put leaves the truck's storage open, which the expected reason names.
        if (why == "locked") host.Act("put cement 1");
        host.Act("choose 1");
        host.Act("wait 16");
        Assert.Equal(0, Count(host.Truck.bag, "concreteMix"));
        // Sixteen seconds of waiting log the reason once, not on every pass.
        Assert.Single(Debug.History, l => l.Contains("Mixer on entity " + host.Truck.entityId + " waits: " + reason));
    }

    [Fact]
    public void ClientDoesNotMix()
    {
        using Host host = Game.Start();
        host.Truck.bag.AddItem(Stack("tar", 2));
        host.Truck.bag.AddItem(Stack("gravel", 6));
        host.Act("choose 2");
        // With IsServer false the mixer makes nothing, even after 12 s with asphalt ingredients
        // present.
        ConnectionManager.Instance.IsServer = false;
        try
        {
            host.Act("wait 12");
        }
        finally
        {
            ConnectionManager.Instance.IsServer = true;
        }
        Assert.Equal(0, Count(host.Truck.bag, "asphaltMix"));
    }

    [Theory]
    [InlineData("50", "x20)")]
    [InlineData("0.01", "x0.1)")]
    [InlineData("-3", "x1)")]
    public void SpeedIsHeldBetweenATenthAndTwenty(string speed, string shown)
    {
        // 50 is held to 20 and 0.01 to 0.1, while -3 is shown as x1, so a negative speed falls
        // back to 1 instead of being held to the floor.
        string truckClass = Game.Class("vehicleSpeed" + speed, ("selrefenMixerSpeed", speed));
        using Host host = Game.Start(truckClass);
        Assert.Contains(Debug.History, l => l.StartsWith("[SELREFEN Workmaster] Concrete drum on " + truckClass) && l.Contains(shown));
    }
}
