/*
 * Carries the truck's mixer on/off flag and mode between clients and the server. Changed picks the
 * packet by role: a client sends an OpSet request to the server, and the server sends an OpState
 * to the clients. On the server, Receive applies an OpSet through WorkmasterController.SetMixer
 * or, when nothing would change, sends the current state again; clients apply OpState through
 * ApplyMixerState. A packet with the other op for the receiving side is ignored.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SELREFEN.Workmaster
{
    // Mixer state is network-driven. Clients send change requests to the server, which applies
    // them and sends the resulting state to all clients.
    public sealed class NetPackageSelrefenWorkmasterMixer : NetPackage
    {
        public const byte OpSet = 1;
        public const byte OpState = 2;
        public byte Op;
        public int TruckId;
        public bool On;
        public byte Mode;

        public NetPackageSelrefenWorkmasterMixer Setup(byte op, int truckId, bool on, byte mode)
        {
            Op = op;
            TruckId = truckId;
            On = on;
            Mode = mode;
            return this;
        }

        /// <summary>
        /// Field order must match write: op, truck id, on flag, mode.
        /// </summary>
        public override void read(PooledBinaryReader _reader)
        {
            Op = _reader.ReadByte();
            TruckId = _reader.ReadInt32();
            On = _reader.ReadBoolean();
            Mode = _reader.ReadByte();
        }

        public override void write(PooledBinaryWriter _writer)
        {
            base.write(_writer);
            _writer.Write(Op);
            _writer.Write(TruckId);
            _writer.Write(On);
            _writer.Write(Mode);
        }

        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            if (_world == null) return;
            // A sender id of -1 marks a packet with no sender.
            MixerNet.Receive(this, ConnectionManager.Instance.IsServer, Sender == null ? -1 : Sender.entityId);
        }
    }

    internal static class MixerNet
    {
        internal static void Changed(EntitySELREFENWorkmaster truck, bool on, byte mode)
        {
            // Send failures are logged as a warning and otherwise ignored.
            try
            {
                ConnectionManager cm = ConnectionManager.Instance;
                if (cm == null || truck == null) return;
                if (!cm.IsServer)
                    cm.SendToServer(NetPackageManager.GetPackage<NetPackageSelrefenWorkmasterMixer>()
                        .Setup(NetPackageSelrefenWorkmasterMixer.OpSet, truck.entityId, on, mode));
                else
                    cm.SendPackage(NetPackageManager.GetPackage<NetPackageSelrefenWorkmasterMixer>()
                        .Setup(NetPackageSelrefenWorkmasterMixer.OpState, truck.entityId, on, mode));
            }
            catch (Exception e) { Debug.LogWarning("[SELREFEN Workmaster] Mixer state not sent: " + e.GetType().Name + ": " + e.Message); }
        }

        internal static void Receive(NetPackageSelrefenWorkmasterMixer p, bool server, int senderId)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            var truck = world != null ? world.GetEntity(p.TruckId) as EntitySELREFENWorkmaster : null;
            if (truck == null) return;

            if (server && p.Op == NetPackageSelrefenWorkmasterMixer.OpSet)
            {
                // A request equal to the current state is answered by sending that state again so
                // the requester resyncs; while off, mode is ignored, so off with mode 2 against
                // off with mode 0 counts as no change.
                if (truck.MixerOn == p.On && (!p.On || truck.MixerMode == p.Mode))
                    Changed(truck, truck.MixerOn, truck.MixerMode);
                else
                    WorkmasterController.SetMixer(truck, p.On, p.Mode,
                        "player " + senderId);
            }
            else if (!server && p.Op == NetPackageSelrefenWorkmasterMixer.OpState)
                WorkmasterController.ApplyMixerState(truck, p.On, p.Mode);
        }
    }
}
