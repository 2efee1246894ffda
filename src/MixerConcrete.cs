using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SELREFEN.Workmaster
{
    // A concrete drum on a Workmaster: with selrefenMixerOnly its storage takes nothing but what the drum's
    // recipes are made of, and with the mixer on it mixes those recipes in its own storage at its own
    // speed ("Speed"). What gets in anyway is taken back out and handed back to the player.
    internal static class MixerConcrete
    {
        const string PropOnly = "selrefenMixerOnly";
        const string PropRecipes = "selrefenMixerRecipes";
        const string PropAccepts = "selrefenMixerAccepts";
        const string PropDenied = "selrefenMixerDeniedKey";
        const string PropSpeed = "selrefenMixerSpeed";

        const float PassSeconds = 3f;          // its own clock, not the vehicle's
        const int MaxBatchesPerPass = 64;      // a cap, not the rule: the throttle is the batch time, in the budget below
        const string CraftArea = "cementMixer";
        const float SpinUpSeconds = 3f;
        const float MinBatchSeconds = 1f;

        static readonly Dictionary<int, Spec> specByClass = new Dictionary<int, Spec>();
        static readonly Dictionary<int, MixState> mixing = new Dictionary<int, MixState>();
        static readonly List<EntitySELREFENWorkmaster> trucks = new List<EntitySELREFENWorkmaster>();
        static float nextDenyTooltip;
        static bool off;
        // Per entity and item name: seven puts on one drum log ONE denial line, not seven.
        static readonly HashSet<string> deniedLogged = new HashSet<string>();
        // Foreign stuff pulled out of a drum's storage - handed back on the next tick.
        static readonly List<KeyValuePair<int, ItemStack>> giveBack = new List<KeyValuePair<int, ItemStack>>();

        internal sealed class Spec
        {
            internal bool Only;            // only ingredients of this drum's recipes go in
            internal readonly List<int> ModeProducts = new List<int>();   // by mixer mode: the product's type, 0 where the name is unknown
            internal readonly HashSet<int> Accepts = new HashSet<int>();  // every item the slots take, by type
            internal readonly List<Recipe> Recipes = new List<Recipe>();  // the game's cementMixer recipes named in selrefenMixerRecipes
            internal string AcceptsText = "";
            internal string DeniedKey;
            internal string RecipesText = "";
            internal float Speed = 1f;   // selrefenMixerSpeed: the multiplier on the game's own craft time
        }

        sealed class MixState
        {
            internal EntitySELREFENWorkmaster Truck;
            internal float NextBatch;   // the Time.time when the drum's next pass is allowed
            internal float LastPass;    // when the budget was last topped up
            internal float OnSince = -1f;
            internal float Budget;      // seconds of mixing time earned and not yet spent
            internal int Mixed;
            internal int NextLog = 1;
            internal double WorstPassMs;
            internal string Waiting;    // why the drum is waiting, written once and written again when the reason changes
        }

        internal static void Register(EntitySELREFENWorkmaster truck)
        {
            // Only trucks with a concrete drum are registered.
            if (truck != null && !trucks.Contains(truck) && SpecOf(truck) != null)
            {
                trucks.Add(truck);
            }
        }

        static string NameOf(int type)
        {
            ItemClass ic = ItemClass.GetForId(type);
            // Unknown types read "item N". These names are also compared against
            // selrefenMixerRecipes.
            return ic != null ? ic.GetItemName() : "item " + type;
        }

        // null when the entity is not a Workmaster with a concrete drum (or the feature is off)
        internal static Spec SpecOf(EntityVehicle vehicle)
        {
            if (off || !(vehicle is EntitySELREFENWorkmaster))
            {
                return null;
            }
            // The result is cached per entity class, including null, so the properties and recipe
            // list are read once per class. A class without a drum is never read again.
            Spec cached;
            if (specByClass.TryGetValue(vehicle.entityClass, out cached))
            {
                return cached;
            }
            Spec spec = null;
            try
            {
                DynamicProperties p = vehicle.vehicle != null ? vehicle.vehicle.Properties : null;
                string recipes = p != null ? p.GetString(PropRecipes) : null;
                bool only = p != null && string.Equals(p.GetString(PropOnly), "true", StringComparison.OrdinalIgnoreCase);
                // A drum needs selrefenMixerOnly set to true or some selrefenMixerRecipes. Without
                // either the class gets null and is left alone.
                if (only || !string.IsNullOrEmpty(recipes))
                {
                    spec = new Spec { Only = only, DeniedKey = p.GetString(PropDenied) };
                    float speed;
                    // A missing, unparsable or non-positive speed keeps 1. Anything else is held
                    // to 0.1 to 20.
                    if (float.TryParse(p.GetString(PropSpeed), NumberStyles.Float, CultureInfo.InvariantCulture, out speed) && speed > 0f)
                    {
                        spec.Speed = Mathf.Clamp(speed, 0.1f, 20f);
                    }
                    HashSet<string> wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Names are trimmed and empty entries skipped. Matching against products
                    // ignores case, and a name listed twice still adds two modes.
                    foreach (string r in (recipes ?? "").Split(','))
                    {
                        if (r.Trim().Length > 0)
                        {
                            wanted.Add(r.Trim());
                            ItemValue iv = ItemClass.GetItem(r.Trim());
                            spec.ModeProducts.Add(iv != null ? iv.type : 0);
                        }
                    }
                    int matched = 0;
                    List<Recipe> recs = CraftingManager.GetRecipes();
                    for (int i = 0; recs != null && i < recs.Count; i++)
                    {
                        Recipe cr = recs[i];
                        if (cr == null || !string.Equals(cr.craftingArea, CraftArea, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;   // only the game's cementMixer recipes
                        }
                        matched++;
                        // Accepts takes products as well as ingredients of every cementMixer
                        // recipe, not only the chosen ones. Mixed output therefore stays allowed
                        // in the drum.
                        spec.Accepts.Add(cr.itemValueType);
                        for (int j = 0; cr.ingredients != null && j < cr.ingredients.Count; j++)
                        {
                            ItemStack stack = cr.ingredients[j];
                            if (stack != null && stack.itemValue != null && stack.itemValue.type != 0)
                            {
                                spec.Accepts.Add(stack.itemValue.type);
                            }
                        }
                        if (wanted.Contains(NameOf(cr.itemValueType)))
                        {
                            spec.Recipes.Add(cr);
                        }
                    }
                    // Extra accepted items from selrefenMixerAccepts. Unknown names are ignored.
                    foreach (string a in (p.GetString(PropAccepts) ?? "").Split(','))
                    {
                        ItemValue iv = a.Trim().Length > 0 ? ItemClass.GetItem(a.Trim()) : null;
                        if (iv != null && iv.type != 0)
                        {
                            spec.Accepts.Add(iv.type);
                        }
                    }
                    // With no cementMixer recipes in the game at all the drum is disabled for this
                    // class. Only this class is affected, not the whole feature.
                    if (matched == 0)
                    {
                        Debug.LogWarning(
                            "[SELREFEN Workmaster] Feature off: the concrete drum (the game has no cementMixer recipes).");
                        spec = null;
                    }
                    else
                    {
                        List<string> names = new List<string>();
                        foreach (int type in spec.Accepts)
                        {
                            names.Add(NameOf(type));
                        }
                        names.Sort(StringComparer.Ordinal);
                        spec.AcceptsText = string.Join(", ", names.ToArray());
                        List<string> parts = new List<string>();
                        foreach (Recipe r in spec.Recipes)
                        {
                            List<string> ins = new List<string>();
                            foreach (ItemStack i in r.ingredients)
                            {
                                ins.Add(i.count + " " + NameOf(i.itemValue.type));
                            }
                            parts.Add(r.count + " " + NameOf(r.itemValueType) + " from " + string.Join(" + ", ins.ToArray())
                                + " every " + (Mathf.Max(MinBatchSeconds, r.craftingTime) / spec.Speed).ToString("0.##")
                                + " s (the game's " + Mathf.Max(MinBatchSeconds, r.craftingTime).ToString("0.#") + " s, x"
                                + spec.Speed.ToString("0.##") + ")");
                        }
                        spec.RecipesText = parts.Count == 0
                            ? "nothing (no selrefenMixerRecipes match a cementMixer recipe)"
                            : string.Join("; ", parts.ToArray());
                        Debug.Log("[SELREFEN Workmaster] Concrete drum on " + vehicle.EntityName + ": "
                            + (spec.Only ? "takes only " : "takes anything; counts ") + spec.AcceptsText
                            + " (the game's " + matched + " cementMixer recipes); with the mixer on it mixes " + spec.RecipesText + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception switches the whole feature off for the session. From then on every
                // SpecOf returns null and Tick does nothing.
                off = true;
                spec = null;
                Debug.LogWarning("[SELREFEN Workmaster] Feature off: the concrete drum (" + ex.GetType().Name + ": " + ex.Message + ").");
            }
            specByClass[vehicle.entityClass] = spec;
            return spec;
        }

        internal static bool Allows(Spec spec, ItemStack stack)
        {
            // True for anything the drum has no objection to: no spec, Only unset, an empty stack,
            // or a listed type.
            return spec == null || !spec.Only || stack == null || stack.IsEmpty() || stack.itemValue == null
                   || spec.Accepts.Contains(stack.itemValue.type);
        }

        internal static ItemStack[] Slots(Bag bag)
        {
            if (bag == null)
            {
                return null;
            }
            return bag.itemGrid != null ? bag.itemGrid.items : null;
        }

        internal static EntityVehicle VehicleOfStorageSlot(XUiController slot)
        {
            XUiWindowGroup group = slot != null ? slot.WindowGroup : null;
            if (group == null)
            {
                return null;
            }
            XUiC_BagStorageWindowGroup sg = group.Controller as XUiC_BagStorageWindowGroup;
            return sg != null ? sg.Entity as EntityVehicle : null;
        }

        internal static void Deny(EntityVehicle vehicle, Spec spec, ItemStack stack)
        {
            EntityPlayerLocal player = GameManager.Instance != null && GameManager.Instance.World != null
                ? GameManager.Instance.World.GetPrimaryPlayer() : null;
            // The tooltip shows at most once per 1.5 s, however many refusals come in between.
            if (player != null && Time.time >= nextDenyTooltip)
            {
                nextDenyTooltip = Time.time + 1.5f;
                GameManager.ShowTooltip(player, Localization.Get(
                    string.IsNullOrEmpty(spec.DeniedKey) ? "selrefenMixerConcreteOnly" : spec.DeniedKey), string.Empty, "ui_denied");
            }
            string name = stack != null && stack.itemValue != null && stack.itemValue.ItemClass != null
                ? stack.itemValue.ItemClass.GetItemName() : "?";
            // The key is entity id and item name. It is only ever added to, so each pair logs once
            // per session.
            if (deniedLogged.Add(vehicle.entityId + "/" + name))
            {
                Debug.Log("[SELREFEN Workmaster] Concrete drum: refused " + name + " on entity "
                    + vehicle.entityId + " (it takes only " + spec.AcceptsText + ").");
            }
        }

        internal static bool Refuses(Bag bag, ItemStack stack)
        {
            // Only registered trucks refuse. A bag that belongs to no registered Workmaster always
            // passes.
            if (trucks.Count == 0 || bag == null || stack == null || stack.IsEmpty())
            {
                return false;
            }
            for (int i = 0; i < trucks.Count; i++)
            {
                EntitySELREFENWorkmaster t = trucks[i];
                // Trucks are matched by their bag instance. The first match decides.
                if (t != null && t.bag == bag)
                {
                    Spec spec = SpecOf(t);
                    if (Allows(spec, stack))
                    {
                        return false;
                    }
                    Deny(t, spec, stack);
                    return true;
                }
            }
            return false;
        }

        // Everything that is not an ingredient comes back out of the drum's storage and is handed back
        // on the next tick. Runs on every modification of the vehicle's storage.
        internal static void SweepForeign(EntityVehicle vehicle)
        {
            // Runs inside every SetBagModified, before the game's own handling. Foreign stacks are
            // emptied from their slot and queued for GiveBack, not dropped here.
            Spec spec = SpecOf(vehicle);
            if (spec == null || !spec.Only || vehicle.bag == null)
            {
                return;
            }
            ItemStack[] slots = Slots(vehicle.bag);
            for (int s = 0; slots != null && s < slots.Length; s++)
            {
                ItemStack item = slots[s];
                if (!Allows(spec, item))
                {
                    // A copy is queued because the slot is overwritten with an empty stack on the
                    // next line.
                    ItemStack taken = item.Clone();
                    vehicle.bag.SetSlot(s, ItemStack.Empty.Clone());
                    giveBack.Add(new KeyValuePair<int, ItemStack>(vehicle.entityId, taken));
                    Deny(vehicle, spec, taken);
                }
            }
        }

        static void GiveBack()
        {
            if (giveBack.Count == 0)
            {
                return;
            }
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            for (int i = 0; i < giveBack.Count; i++)
            {
                ItemStack stack = giveBack[i].Value;
                if (stack == null || stack.IsEmpty() || world == null)
                {
                    continue;
                }
                // The backpack comes first. If it is full, or there is no player, the stack is
                // dropped at the player, or 2 m above the vehicle.
                if (player != null && player.bag.AddItem(stack))
                {
                    Debug.Log("[SELREFEN Workmaster] Concrete drum: gave " + stack.itemValue.ItemClass.GetItemName() + " back to the backpack.");
                    continue;
                }
                Entity vehicle = world.GetEntity(giveBack[i].Key);
                Vector3 pos = player != null ? player.GetPosition() + Vector3.up
                                             : vehicle != null ? vehicle.GetPosition() + Vector3.up * 2f
                                                               : Vector3.zero;
                GameManager.Instance.ItemDropServer(stack, pos, Vector3.zero, player != null ? player.entityId : -1, 60f, false);
                Debug.Log("[SELREFEN Workmaster] Concrete drum: dropped " + stack.itemValue.ItemClass.GetItemName()
                    + " at the player's feet (the backpack was full).");
            }
            // One flush per tick. Stacks skipped while the world is missing are discarded here,
            // not kept for later.
            giveBack.Clear();
        }

        // Called on the main thread for every Workmaster: while the mixer is on, craft.
        internal static void Tick(List<EntitySELREFENWorkmaster> all)
        {
            // Runs before the server check, so refused items are also handed back on clients. Each
            // stack goes to this machine's primary player.
            GiveBack();
            ConnectionManager cm = ConnectionManager.Instance;
            if (off || (cm != null && !cm.IsServer))
            {
                return;   // mixing runs on the server only
            }
            float now = Time.time;
            for (int i = 0; i < all.Count; i++)
            {
                EntitySELREFENWorkmaster truck = all[i];
                if (truck == null || truck.IsDead() || truck.bag == null)
                {
                    continue;
                }
                Spec spec = SpecOf(truck);
                if (spec == null || spec.Recipes.Count == 0)
                {
                    continue;
                }
                MixState state;
                if (!mixing.TryGetValue(truck.entityId, out state) || state.Truck != truck)
                {
                    state = new MixState { Truck = truck };
                    mixing[truck.entityId] = state;
                }
                // Switching off ends the run: counters, budget and waiting reason are reset. The
                // stop is logged only when something was mixed.
                if (!truck.MixerOn)
                {
                    if (state.OnSince >= 0f && state.Mixed > 0)
                    {
                        Debug.Log("[SELREFEN Workmaster] Mixer on entity " + truck.entityId + " stopped after " + state.Mixed
                            + " batches (the longest pass " + state.WorstPassMs.ToString("0.00") + " ms).");
                    }
                    state.OnSince = -1f;
                    state.Mixed = 0;
                    state.NextLog = 1;
                    state.Budget = 0f;
                    state.WorstPassMs = 0d;
                    state.Waiting = null;
                    continue;
                }
                // First tick with the mixer on. Earning starts SpinUpSeconds later and the first
                // pass comes SpinUpSeconds after that, 6 s after switching on. That first pass
                // holds 3 × Speed of budget, e.g. 6 s at Speed 2.
                if (state.OnSince < 0f)
                {
                    state.OnSince = now;
                    state.LastPass = now + SpinUpSeconds;
                    state.NextBatch = state.LastPass + SpinUpSeconds;   // the first batch waits out the spin-up
                    continue;
                }
                if (now < state.NextBatch)
                {
                    continue;   // not time for the next pass yet
                }
                // Budget is mixing time earned, in game craft seconds. Passes come every
                // PassSeconds, so each adds about 3 × Speed. With craftingTime 10 and Speed 1 it
                // reads 3, 6, 9, 12: the batch runs on the fourth pass and 2 s carry over.
                state.Budget += (now - state.LastPass) * spec.Speed;
                state.LastPass = now;
                // The next pass is always PassSeconds away, whatever this pass mixes. Speed
                // changes only how much budget each pass brings.
                state.NextBatch = now + PassSeconds;
                MixPass(truck, spec, state);
            }
        }

        static void Wait(MixState st, EntitySELREFENWorkmaster truck, string reason)
        {
            // Compared by value, so the same reason on each pass logs only once.
            if (st.Waiting != reason)
            {
                st.Waiting = reason;
                Debug.Log("[SELREFEN Workmaster] Mixer on entity " + truck.entityId + " waits: " + reason + ".");
            }
        }

        static int CountOf(ItemStack[] slots, int type)
        {
            int n = 0;
            for (int i = 0; slots != null && i < slots.Length; i++)
            {
                if (slots[i] != null && !slots[i].IsEmpty() && slots[i].itemValue.type == type)
                {
                    n += slots[i].count;
                }
            }
            return n;
        }

        // Mixes batches while the budget lasts, at most MaxBatchesPerPass: what is left over carries to
        // the next pass, and a pass that finds nothing to mix drops the budget.
        static void MixPass(EntitySELREFENWorkmaster truck, Spec spec, MixState st)
        {
            Stopwatch sw = Stopwatch.StartNew();
            int mixedNow = 0;
            string product = null;
            while (mixedNow < MaxBatchesPerPass)
            {
                float charge = MixOnce(truck, spec, st, ref product);
                // A negative charge means the budget is short of one whole batch. Keeping the
                // budget lets it grow over several passes until a long recipe fits.
                if (charge < 0f)
                {
                    break;   // saving up for the whole batch: the budget carries over
                }
                // Zero means waiting: the storage is locked, full, lacks ingredients, or mixing
                // has been switched off. The budget is dropped so time spent waiting cannot be
                // cashed in later as a burst of batches.
                if (charge <= 0f)
                {
                    st.Budget = 0f;
                    break;
                }
                mixedNow++;
                st.Budget -= charge;
                // Stop once the rest cannot pay for another batch of the same size. The rest
                // carries into the next pass.
                if (st.Budget < charge)
                {
                    break;
                }
            }
            if (mixedNow > 0)
            {
                // This also triggers the SetBagModified prefix, so the drum is swept after every
                // pass that mixed.
                truck.SetBagModified();   // the game's own sync path sends it out
            }
            sw.Stop();
            double ms = sw.Elapsed.TotalMilliseconds;
            st.WorstPassMs = Math.Max(st.WorstPassMs, ms);
            if (mixedNow > 0 && st.Mixed >= st.NextLog)
            {
                // Progress is logged at batch 1, then at 25, then every 25 after.
                st.NextLog = st.Mixed < 25 ? 25 : st.Mixed + 25;
                Debug.Log("[SELREFEN Workmaster] Mixer on entity " + truck.entityId + " mixed " + st.Mixed + (st.Mixed == 1 ? " batch" : " batches")
                    + " (" + product + "); this pass " + mixedNow + " in " + ms.ToString("0.00") + " ms, the longest "
                    + st.WorstPassMs.ToString("0.00") + " ms.");
            }
        }

        // One batch of one recipe, chosen by the mixer mode: returns the seconds the batch is worth,
        // a negative value while the budget is still short of a whole batch, or 0 and says why it waits.
        // Never removes until the product's space is known to be free.
        static float MixOnce(EntitySELREFENWorkmaster truck, Spec spec, MixState st, ref string productText)
        {
            try
            {
                // Someone holds the storage open: what they see and what is taken would part ways.
                if (LockManager.Instance != null && LockManager.Instance.IsLockedServer(truck, 0))
                {
                    Wait(st, truck, "someone has its storage open");
                    return 0f;
                }
                ItemStack[] slots = Slots(truck.bag);
                // ModeProducts follows the order of names in selrefenMixerRecipes, so the mixer
                // mode indexes it. A product of 0, from an unknown name or an empty list, lets
                // every recipe through.
                int want = truck.MixerMode < spec.ModeProducts.Count ? spec.ModeProducts[truck.MixerMode]
                         : spec.ModeProducts.Count > 0 ? spec.ModeProducts[0] : 0;   // a mode past the list: the first one
                foreach (Recipe recipe in spec.Recipes)
                {
                    // The first recipe that has budget, ingredients and room wins. With want 0
                    // that follows the game's recipe order.
                    if (want != 0 && recipe.itemValueType != want)
                    {
                        continue;   // other recipes wait for another mode
                    }
                    // Recipes under 1 s still cost 1 s, which caps how many batches a budget buys.
                    float charge = Mathf.Max(MinBatchSeconds, recipe.craftingTime);
                    if (st.Budget < charge)
                    {
                        return -1f;   // save up for the whole batch
                    }
                    bool available = true;
                    foreach (ItemStack need in recipe.ingredients)
                    {
                        // Ingredients are counted over all slots, so a need may be spread across
                        // several stacks.
                        if (CountOf(slots, need.itemValue.type) < need.count)
                        {
                            available = false;
                            break;
                        }
                    }
                    if (!available)
                    {
                        continue;
                    }
                    ItemStack product = new ItemStack(new ItemValue(recipe.itemValueType), recipe.count);
                    // Nothing is removed before this check passes. The product type is always in
                    // Accepts, so the bag patches do not refuse it here.
                    if (!truck.bag.CanTakeItem(product))
                    {
                        Wait(st, truck, "no room in the storage for " + NameOf(recipe.itemValueType));
                        return 0f;
                    }
                    foreach (ItemStack need in recipe.ingredients)
                    {
                        truck.bag.DecItem(need.itemValue, need.count);
                    }
                    if (!truck.bag.AddItem(product))
                    {
                        // Should not happen after CanTakeItem; give the ingredients back before leaving.
                        foreach (ItemStack need in recipe.ingredients)
                        {
                            truck.bag.AddItem(new ItemStack(need.itemValue.Clone(), need.count));
                        }
                        Wait(st, truck, "no room in the storage for " + NameOf(recipe.itemValueType));
                        return 0f;
                    }
                    st.Mixed++;
                    st.Waiting = null;
                    productText = recipe.count + " " + NameOf(recipe.itemValueType) + " each";
                    return charge;
                }
                Wait(st, truck, "nothing to mix for " + WorkmasterController.ModeName(truck.MixerMode)
                    + " (" + spec.RecipesText + ")");
            }
            catch (Exception ex)
            {
                off = true;
                Debug.LogWarning("[SELREFEN Workmaster] Feature off: the concrete drum's mixing (" + ex.GetType().Name + ": " + ex.Message + ").");
            }
            return 0f;
        }
    }


    // A storage slot of a concrete drum refuses what the drum does not take.
    [HarmonyPatch(typeof(XUiC_ItemStack), "CanSwap")]
    static class MixerDropPatch
    {
        static void Postfix(XUiC_ItemStack __instance, ItemStack _stack, ref bool __result)
        {
            // Only swaps the game would allow are checked. An empty or null stack always passes.
            if (__result && _stack != null && !_stack.IsEmpty())
            {
                EntityVehicle vehicle = MixerConcrete.VehicleOfStorageSlot(__instance);
                MixerConcrete.Spec spec = MixerConcrete.SpecOf(vehicle);
                if (spec != null && !MixerConcrete.Allows(spec, _stack))
                {
                    __result = false;
                    MixerConcrete.Deny(vehicle, spec, _stack);
                }
            }
        }
    }

    // What reaches a drum's storage through the bag is refused there.
    [HarmonyPatch(typeof(Bag), "AddItem", new[] { typeof(ItemStack) })]
    static class MixerBagAddPatch
    {
        static bool Prefix(Bag __instance, ItemStack _itemStack, ref bool __result)
        {
            // Returning true runs the original method. A refusal returns false with the result
            // set, so the game sees the bag as refusing.
            if (!MixerConcrete.Refuses(__instance, _itemStack))
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Bag), "TryStackItem", new[] { typeof(int), typeof(ItemStack) })]
    static class MixerBagStackPatch
    {
        // TryStackItem returns a tuple. A refused stack reports (false, false).
        static bool Prefix(Bag __instance, ItemStack _itemStack, ref (bool, bool) __result)
        {
            if (!MixerConcrete.Refuses(__instance, _itemStack))
            {
                return true;
            }
            __result = (false, false);
            return false;
        }
    }

    [HarmonyPatch(typeof(Bag), "CanStack", new[] { typeof(ItemStack) })]
    static class MixerBagCanStackPatch
    {
        static bool Prefix(Bag __instance, ItemStack _itemStack, ref bool __result)
        {
            if (!MixerConcrete.Refuses(__instance, _itemStack))
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Bag), "CanTakeItem", new[] { typeof(ItemStack) })]
    static class MixerBagCanTakePatch
    {
        static bool Prefix(Bag __instance, ItemStack _itemStack, ref bool __result)
        {
            if (!MixerConcrete.Refuses(__instance, _itemStack))
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    // Every modification of a vehicle's storage sweeps the drum first.
    [HarmonyPatch(typeof(EntityVehicle), "SetBagModified")]
    static class MixerBagModifiedPatch
    {
        static void Prefix(EntityVehicle __instance)
        {
            MixerConcrete.SweepForeign(__instance);
        }
    }
}
