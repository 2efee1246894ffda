/*
 * Covers the mixer's controls: the vehicle menu, the seated radial, the mixer block saved after
 * the vehicle's data, and the network package between a server and a client. Save and Load run the
 * truck's own Write and Read in persistency mode over a memory stream. Peers builds two
 * ConnectionManager/GameManager pairs in one process, and Current points the static instances at
 * one of them, so each call runs on the peer it is made for. Peers.Dispose puts back the instances
 * that were current when it was built.
 */
using System;
using System.IO;
using System.Linq;
using SELREFEN.Workmaster;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class MixerControlTests
{
    private static string[] Menu(Host host) => host.Truck.GetActivationCommands(host.Player).Select(c => c.commandId).ToArray();
    private static string[] Radial(Host host) => host.Player.playerUI.radial.Entries.Select(e => e.Text).ToArray();

    private static byte[] Save(EntitySELREFENWorkmaster truck)
    {
        MemoryStream stream = new MemoryStream();
        truck.Write(new PooledBinaryWriter(stream), StreamModeWrite.Persistency);
        return stream.ToArray();
    }

    private static void Load(EntitySELREFENWorkmaster truck, byte[] bytes) =>
        truck.Read(1, new PooledBinaryReader(new MemoryStream(bytes)), StreamModeRead.Persistency);

    [Fact]
    public void VehicleMenuPlacesMixerCommandsAfterDriveAndOffersOneChangeAtATime()
    {
        using Host host = Game.Start();
        // Menu indexes are 0 drive, 1 concrete, 2 asphalt and 3 storage, so choose 2 below starts
        // asphalt.
        Assert.Equal(new[] { "drive", "selrefen_mixer_start", "selrefen_mixer_start_asphalt", "storage" }, Menu(host));

        host.Act("choose 2");
        Assert.True(host.Truck.MixerOn);
        Assert.Equal(EntitySELREFENWorkmaster.ModeAsphalt, host.Truck.MixerMode);
        Assert.Equal(new[] { "drive", "selrefen_mixer_stop", "storage" }, Menu(host));

        // While running, index 1 is stop; stopping keeps the mode asphalt.
        host.Act("choose 1");
        Assert.False(host.Truck.MixerOn);
        Assert.Equal(EntitySELREFENWorkmaster.ModeAsphalt, host.Truck.MixerMode);
    }

    [Fact]
    public void SeatedRadialAddsMixerEntriesTogglesAndHandsHostEntriesBack()
    {
        using Host host = Game.Start();
        host.Act("seat");
        host.Act("radial");
        // The host's two entries come first and the mixer's follow, so pick 2 starts concrete.
        Assert.Equal(new[] { "Headlights on", "Leave the seat", "Start mixer: concrete", "Start mixer: asphalt" }, Radial(host));
        host.Act("pick 2");
        Assert.True(host.Truck.MixerOn);
        Assert.Equal(EntitySELREFENWorkmaster.ModeConcrete, host.Truck.MixerMode);

        host.Act("radial");
        // While running, the mixer shows only Stop at index 2; pick 0 still goes to the host's
        // headlight handler.
        Assert.Equal(new[] { "Headlights on", "Leave the seat", "Stop mixer" }, Radial(host));
        host.Act("pick 0");
        Assert.True(host.Truck.IsHeadlightOn);
        host.Act("pick 2");
        Assert.False(host.Truck.MixerOn);

        host.Act("radial");
        host.Act("pick 3");
        Assert.True(host.Truck.MixerOn);
        Assert.Equal(EntitySELREFENWorkmaster.ModeAsphalt, host.Truck.MixerMode);
    }

    [Fact]
    public void FullRadialKeepsItsOwnEntriesAndHandler()
    {
        using Host host = Game.Start();
        host.Act("seat");
        // With only two slots, the host's entries fill the radial, so no mixer entry is added and
        // the host's handler stays.
        host.Player.playerUI.radial.Slots = 2;
        host.Act("radial");
        Assert.Equal(new[] { "Headlights on", "Leave the seat" }, Radial(host));
        Assert.True(Game.Logged("Menu radial has no free slot for the mixer."));
        host.Act("pick 0");
        Assert.True(host.Truck.IsHeadlightOn);
    }

    [Fact]
    public void SaveAndLoadCarryTheMixerAfterTheVehicleData()
    {
        using Host host = Game.Start();
        host.Act("choose 2");
        host.Truck.IsHeadlightOn = true;
        // The headlight state is part of the vehicle data and the mixer state follows it, so both
        // carry over to the other host's truck.
        byte[] saved = Save(host.Truck);

        using Host other = Game.Start();
        Load(other.Truck, saved);
        Assert.True(other.Truck.IsHeadlightOn);
        Assert.True(other.Truck.MixerOn);
        Assert.Equal(EntitySELREFENWorkmaster.ModeAsphalt, other.Truck.MixerMode);
    }

    [Theory]
    [InlineData(new byte[0], false, 1)]              // an old save: nothing after the vehicle's data
    [InlineData(new byte[] { 1, 1 }, true, 0)]       // version 1: the flag only, concrete
    [InlineData(new byte[] { 9, 1, 0 }, false, 1)]   // an unknown version: off, the mode as it was
    [InlineData(new byte[] { 2, 1, 7 }, true, 0)]    // a mode past asphalt falls back to concrete
    public void LoadReadsOlderAndUnknownBlocksAsTheCommentsSay(byte[] block, bool on, byte mode)
    {
        using Host host = Game.Start();
        // The mod's block is the last three bytes: version, flag, mode.
        byte[] vehicleOnly = Save(host.Truck).SkipLast(3).ToArray();
        // The mixer is set on and to asphalt before loading, so a block that leaves fields alone
        // shows it: with {9, 1, 0}, the flag byte is not taken, so MixerOn ends false and
        // MixerMode keeps this 1.
        host.Truck.MixerOn = true;
        host.Truck.MixerMode = EntitySELREFENWorkmaster.ModeAsphalt;
        Load(host.Truck, vehicleOnly.Concat(block).ToArray());
        Assert.Equal(on, host.Truck.MixerOn);
        Assert.Equal(mode, host.Truck.MixerMode);
    }

    // Two peers in one process, each with its own game, world, connection and truck of one id.
    private sealed class Peers : IDisposable
    {
        /// <summary>
        /// The instances current at construction, put back by Dispose.
        /// </summary>
        private readonly GameManager game = GameManager.Instance;
        private readonly ConnectionManager connection = ConnectionManager.Instance;
        /// <summary>
        /// Field initializers run before the constructor body, so both peers exist before Connect.
        /// </summary>
        internal readonly ConnectionManager Server = Peer(true);
        internal readonly ConnectionManager Client = Peer(false);
        internal readonly EntitySELREFENWorkmaster ServerTruck, ClientTruck;

        internal Peers()
        {
            Client.Connect(Server);
            // The client's id 77 is the player the server names in its log.
            Client.Client.entityId = 77;
            // Both trucks share id 900, so a package carrying 900 finds the matching truck on
            // either side.
            ServerTruck = Host.SpawnTruck(Server.Game.World, entityId: 900);
            ClientTruck = Host.SpawnTruck(Client.Game.World, entityId: 900);
        }

        private static ConnectionManager Peer(bool server)
        {
            ConnectionManager peer = new GameObject("peer").AddComponent<ConnectionManager>();
            peer.IsServer = server;
            peer.Game = new GameManager(new World());
            return peer;
        }

        internal void Current(ConnectionManager peer)
        {
            ConnectionManager.Instance = peer;
            GameManager.Instance = peer.Game;
        }

        public void Dispose()
        {
            ConnectionManager.Instance = connection;
            GameManager.Instance = game;
            Object.Destroy(ServerTruck.gameObject);
            Object.Destroy(ClientTruck.gameObject);
        }
    }

    [Fact]
    public void ClientStartTravelsToTheServerWhichBroadcastsTheState()
    {
        Game.Boot();
        using Peers peers = new Peers();
        peers.Current(peers.Client);
        WorkmasterController.SetMixer(peers.ClientTruck, true, EntitySELREFENWorkmaster.ModeAsphalt, "the test");
        // The request went to the server, whose log names the client player, and the state came
        // back so the client's truck is on too.
        Assert.True(peers.ServerTruck.MixerOn);
        Assert.Equal(EntitySELREFENWorkmaster.ModeAsphalt, peers.ServerTruck.MixerMode);
        Assert.True(Game.Logged("Mixer STARTED (asphalt) on entity 900 from player 77"));
        Assert.True(peers.ClientTruck.MixerOn);
    }

    [Fact]
    public void RedundantRequestGetsTheCurrentStateBackAndEachSideIgnoresTheOtherOp()
    {
        Game.Boot();
        using Peers peers = new Peers();
        // The server is already on; the client's redundant start is answered with the current
        // state, so the client's truck ends on.
        peers.ServerTruck.MixerOn = true;
        peers.Current(peers.Client);
        MixerNet.Changed(peers.ClientTruck, true, EntitySELREFENWorkmaster.ModeConcrete);
        Assert.True(peers.ClientTruck.MixerOn);

        // An OpSet received on the client is ignored, and so is an OpState received on the server;
        // neither truck is turned off.
        var set = new NetPackageSelrefenWorkmasterMixer().Setup(NetPackageSelrefenWorkmasterMixer.OpSet, 900, false, 0);
        set.ProcessPackage(peers.Client.Game.World, peers.Client.Game);
        Assert.True(peers.ClientTruck.MixerOn);

        peers.Current(peers.Server);
        var state = new NetPackageSelrefenWorkmasterMixer().Setup(NetPackageSelrefenWorkmasterMixer.OpState, 900, false, 0);
        state.ProcessPackage(peers.Server.Game.World, peers.Server.Game);
        Assert.True(peers.ServerTruck.MixerOn);
    }
}
