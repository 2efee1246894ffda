// Stand-in for the host game's items, stacks, bags and recipes: the game can't be had here. Written
// from the mod's calls, plus the few host-side calls that fill them. A bag really stacks, takes and
// removes; the recipe list is what the host registered.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public sealed class ItemClass
{
    private static readonly List<ItemClass> list = new List<ItemClass> { null };
    private readonly string name;

    private ItemClass(string name, int stackNumber)
    {
        this.name = name;
        Stacknumber = stackNumber;
    }

    public int Stacknumber { get; }
    public string GetItemName() => name;

    // Host side: the game registers its items at start; types count from 1, 0 is "no item".
    public static ItemValue Register(string name, int stackNumber)
    {
        ItemValue known = GetItem(name);
        if (known.type != 0) return known;
        list.Add(new ItemClass(name, stackNumber));
        return new ItemValue(list.Count - 1);
    }

    public static ItemClass GetForId(int type) => type > 0 && type < list.Count ? list[type] : null;

    public static ItemValue GetItem(string name)
    {
        int type = list.FindIndex(c => c != null && string.Equals(c.name, name, StringComparison.Ordinal));
        return new ItemValue(type < 0 ? 0 : type);
    }
}

public sealed class ItemValue
{
    private readonly Dictionary<string, string> overrides = new Dictionary<string, string>(StringComparer.Ordinal);
    public int type;

    public ItemValue(int type = 0)
    {
        this.type = type;
    }

    public ItemClass ItemClass => ItemClass.GetForId(type);

    public ItemValue Clone()
    {
        ItemValue copy = new ItemValue(type);
        foreach (KeyValuePair<string, string> pair in overrides) copy.overrides[pair.Key] = pair.Value;
        return copy;
    }

    // Host side: what an installed item modification sets.
    public void SetPropertyOverride(string property, string value) => overrides[property] = value;
    public string GetPropertyOverride(string property, string fallback) => overrides.TryGetValue(property, out string v) ? v : fallback;
}

public sealed class ItemStack
{
    public static readonly ItemStack Empty = new ItemStack(new ItemValue(), 0);
    public ItemValue itemValue;
    public int count;

    public ItemStack(ItemValue itemValue, int count)
    {
        this.itemValue = itemValue;
        this.count = count;
    }

    public bool IsEmpty() => count <= 0 || itemValue == null || itemValue.type == 0;
    public ItemStack Clone() => new ItemStack(itemValue?.Clone(), count);
    public override string ToString() => IsEmpty() ? "(empty)" : count + " " + itemValue.ItemClass?.GetItemName();
}

public sealed class ItemGrid
{
    public ItemStack[] items;
}

public class Bag
{
    public readonly ItemGrid itemGrid = new ItemGrid();

    public Bag(int slots)
    {
        itemGrid.items = new ItemStack[slots];
        for (int i = 0; i < slots; i++) itemGrid.items[i] = ItemStack.Empty.Clone();
    }

    private ItemStack[] Items => itemGrid.items;
    private static int Max(ItemStack s) => Math.Max(1, s.itemValue.ItemClass?.Stacknumber ?? 1);
    private static bool Same(ItemStack a, ItemStack b) => !a.IsEmpty() && a.itemValue.type == b.itemValue.type;

    public void SetSlot(int index, ItemStack stack) => Items[index] = stack;

    // How many of the stack fit: room on its own kind first, then empty slots.
    private int Room(ItemStack stack, bool emptySlots)
    {
        int room = 0;
        foreach (ItemStack s in Items)
        {
            if (Same(s, stack)) room += Max(s) - s.count;
            else if (emptySlots && s.IsEmpty()) room += Max(stack);
        }
        return room;
    }

    // Stacks onto slots of the same kind from startIndex on; returns (any moved, all moved).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public (bool, bool) TryStackItem(int _startIndex, ItemStack _itemStack)
    {
        int before = _itemStack.count;
        for (int i = Math.Max(0, _startIndex); i < Items.Length && _itemStack.count > 0; i++)
        {
            if (!Same(Items[i], _itemStack)) continue;
            int moved = Math.Min(Max(Items[i]) - Items[i].count, _itemStack.count);
            Items[i].count += moved;
            _itemStack.count -= moved;
        }
        return (_itemStack.count < before, _itemStack.count == 0);
    }

    // Puts as much as fits and takes it off the given stack; true when all of it went in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemStack _itemStack)
    {
        if (_itemStack == null || _itemStack.IsEmpty()) return false;
        TryStackItem(0, _itemStack);
        for (int i = 0; i < Items.Length && _itemStack.count > 0; i++)
        {
            if (!Items[i].IsEmpty()) continue;
            int moved = Math.Min(Max(_itemStack), _itemStack.count);
            Items[i] = new ItemStack(_itemStack.itemValue.Clone(), moved);
            _itemStack.count -= moved;
        }
        return _itemStack.count == 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanStack(ItemStack _itemStack) => _itemStack != null && !_itemStack.IsEmpty() && Room(_itemStack, false) > 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanTakeItem(ItemStack _itemStack) => _itemStack != null && !_itemStack.IsEmpty() && Room(_itemStack, true) >= _itemStack.count;

    // Removes up to count of that kind, from the last slot back; returns how many were removed.
    public int DecItem(ItemValue itemValue, int count)
    {
        int removed = 0;
        for (int i = Items.Length - 1; i >= 0 && removed < count; i--)
        {
            if (Items[i].IsEmpty() || Items[i].itemValue.type != itemValue.type) continue;
            int take = Math.Min(Items[i].count, count - removed);
            Items[i].count -= take;
            removed += take;
            if (Items[i].count == 0) Items[i] = ItemStack.Empty.Clone();
        }
        return removed;
    }

    public int GetItemCount(ItemValue itemValue)
    {
        int n = 0;
        foreach (ItemStack s in Items) n += !s.IsEmpty() && s.itemValue.type == itemValue.type ? s.count : 0;
        return n;
    }
}

public sealed class Recipe
{
    public int itemValueType;
    public int count = 1;
    public string craftingArea = "";
    public float craftingTime = 1f;
    public List<ItemStack> ingredients = new List<ItemStack>();
}

public static class CraftingManager
{
    private static readonly List<Recipe> recipes = new List<Recipe>();

    // Host side: the game registers its recipes at start.
    public static void AddRecipe(Recipe recipe) => recipes.Add(recipe);
    public static List<Recipe> GetRecipes() => recipes;
}
