// Stand-in for the host game's network packages and connection, and for its player UI: the seated
// radial menu, the vehicle storage window and its slots. The game can't be had here. Written from the
// mod's calls, plus the host-side calls that drive them. A package really travels as bytes: written
// with `write`, read back (its id first, then `read`) on the receiving peer, and processed there with
// that peer's game as the current one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class ClientInfo
{
    public int entityId;
}

public abstract class NetPackage
{
    public ClientInfo Sender;

    public virtual void write(PooledBinaryWriter _writer) => _writer.Write(NetPackageManager.IdOf(GetType()));
    public abstract void read(PooledBinaryReader _reader);
    public abstract void ProcessPackage(World _world, GameManager _callbacks);
}

public static class NetPackageManager
{
    private static readonly List<Type> types = new List<Type>();

    public static T GetPackage<T>() where T : NetPackage, new() => new T();

    internal static int IdOf(Type type)
    {
        if (!types.Contains(type)) types.Add(type);
        return types.IndexOf(type);
    }

    internal static NetPackage Parse(PooledBinaryReader reader)
    {
        NetPackage package = (NetPackage)Activator.CreateInstance(types[reader.ReadInt32()]);
        package.read(reader);
        return package;
    }
}

public class SingletonMonoBehaviour<T> : MonoBehaviour where T : SingletonMonoBehaviour<T>
{
    public static T Instance { get; set; }
}

public class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    private readonly List<ConnectionManager> clients = new List<ConnectionManager>();
    private ConnectionManager server;
    public bool IsServer { get; set; }
    public GameManager Game;
    public ClientInfo Client = new ClientInfo();

    // Host side: a client joins a server.
    public void Connect(ConnectionManager toServer)
    {
        server = toServer;
        toServer.clients.Add(this);
    }

    public void SendToServer(NetPackage _package) => Deliver(server, _package, Client);

    public void SendPackage(NetPackage _package)
    {
        foreach (ConnectionManager client in clients) Deliver(client, _package, null);
    }

    private static void Deliver(ConnectionManager to, NetPackage package, ClientInfo sender)
    {
        if (to == null) return;
        MemoryStream bytes = new MemoryStream();
        package.write(new PooledBinaryWriter(bytes));
        bytes.Position = 0;
        NetPackage received = NetPackageManager.Parse(new PooledBinaryReader(bytes));
        received.Sender = sender;
        GameManager game = GameManager.Instance;
        ConnectionManager connection = Instance;
        GameManager.Instance = to.Game;
        Instance = to;
        try
        {
            received.ProcessPackage(to.Game.World, to.Game);
        }
        finally
        {
            GameManager.Instance = game;
            Instance = connection;
        }
    }
}

public sealed class PlayerAction
{
    public string Name;
}

public sealed class PlayerActionsLocal
{
    public PlayerAction Inventory = new PlayerAction { Name = "Inventory" };
}

namespace GUI_2
{
    public static class UIUtils
    {
        public static string GetButtonIconForAction(PlayerAction action) => "button_" + action.Name;
    }
}

public sealed class XUi
{
    public LocalPlayerUI playerUI;
}

public sealed class XUiWindowGroup
{
    public XUiController Controller;
}

public class XUiController
{
    public XUiWindowGroup WindowGroup;
    public XUi xui;
}

// The local player's UI: the seated radial and the storage window, as the host opens them.
public sealed class LocalPlayerUI
{
    public readonly XUi xui = new XUi();
    public readonly PlayerActionsLocal playerInput = new PlayerActionsLocal();
    public readonly XUiC_Radial radial = new XUiC_Radial();
    public EntityPlayerLocal entityPlayer;
    public XUiC_BagStorageWindowGroup storage;

    public LocalPlayerUI(EntityPlayerLocal player)
    {
        entityPlayer = player;
        xui.playerUI = this;
        radial.xui = xui;
    }

    public void OpenStorage(EntityVehicle vehicle)
    {
        CloseStorage();
        storage = new XUiC_BagStorageWindowGroup(vehicle, xui);
        LockManager.Instance.Lock(vehicle, entityPlayer.entityId);
    }

    public void CloseStorage()
    {
        if (storage == null) return;
        LockManager.Instance.Unlock(storage.Entity);
        storage = null;
    }
}

public sealed class XUiC_BagStorageWindowGroup : XUiController
{
    public readonly Entity Entity;
    public readonly XUiC_ItemStack[] Slots;

    public XUiC_BagStorageWindowGroup(EntityVehicle vehicle, XUi ui)
    {
        Entity = vehicle;
        xui = ui;
        XUiWindowGroup group = new XUiWindowGroup { Controller = this };
        Slots = new XUiC_ItemStack[vehicle.bag.itemGrid.items.Length];
        for (int i = 0; i < Slots.Length; i++) Slots[i] = new XUiC_ItemStack { WindowGroup = group, xui = ui };
    }

    // Host side: the player drops a held stack on the first empty slot; false when refused or full.
    public bool Drop(ItemStack held)
    {
        EntityVehicle vehicle = (EntityVehicle)Entity;
        int slot = Array.FindIndex(vehicle.bag.itemGrid.items, s => s.IsEmpty());
        if (slot < 0 || !Slots[slot].CanSwap(held)) return false;
        vehicle.bag.SetSlot(slot, held);
        vehicle.SetBagModified();
        return true;
    }
}

public class XUiC_ItemStack : XUiController
{
    // The host lets any stack onto a slot; mods may narrow that.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSwap(ItemStack _stack) => true;
}

public class XUiC_Radial : XUiController
{
    public delegate void CommandHandlerDelegate(XUiC_Radial _sender, int _commandIndex, RadialContextAbs _context);

    public abstract class RadialContextAbs
    {
    }

    public sealed class Entry
    {
        public int CommandIndex;
        public string Icon;
        public string Text;
        public float Angle;
    }

    public int Slots = 6;
    public readonly List<Entry> Entries = new List<Entry>();
    public string ActionIcon;
    private CommandHandlerDelegate handler;
    private RadialContextAbs context;

    public int currentEnabledEntriesCount() => Entries.Count;

    // A full radial takes no more entries.
    public void CreateRadialEntry(int _commandIndex, string _icon, string _atlas, string _selectionText, string _text)
    {
        if (Entries.Count < Slots) Entries.Add(new Entry { CommandIndex = _commandIndex, Icon = _icon, Text = _text });
    }

    public void SetCommonData(string _actionIcon, CommandHandlerDelegate _handler, RadialContextAbs _context, int _preSelectedIndex)
    {
        ActionIcon = _actionIcon;
        handler = _handler;
        context = _context;
    }

    public void updateRadialButtonPositions()
    {
        for (int i = 0; i < Entries.Count; i++) Entries[i].Angle = 360f * i / Entries.Count;
    }

    // The host's seated menu (hold B while driving): headlights and leaving the seat.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupMenuData()
    {
        Entries.Clear();
        EntityVehicle vehicle = xui.playerUI.entityPlayer.AttachedToEntity;
        CreateRadialEntry(0, "ui_game_symbol_light", "UIAtlas", "", Localization.Get(vehicle != null && vehicle.IsHeadlightOn ? "headlightsOff" : "headlightsOn", false));
        CreateRadialEntry(1, "ui_game_symbol_exit", "UIAtlas", "", Localization.Get("leaveSeat", false));
        SetCommonData(GUI_2.UIUtils.GetButtonIconForAction(xui.playerUI.playerInput.Inventory), handleMenuCommand, null, -1);
        updateRadialButtonPositions();
    }

    // The host's own handler of its seated entries.
    public void handleMenuCommand(XUiC_Radial _sender, int _commandIndex, RadialContextAbs _context)
    {
        EntityPlayerLocal player = xui.playerUI.entityPlayer;
        EntityVehicle vehicle = player.AttachedToEntity;
        if (vehicle == null) return;
        if (_commandIndex == 0) vehicle.IsHeadlightOn = !vehicle.IsHeadlightOn;
        else if (_commandIndex == 1) player.Detach();
    }

    // Host side: the player picks the entry in this slot.
    public void Pick(int slot) => handler?.Invoke(this, Entries[slot].CommandIndex, context);
}
