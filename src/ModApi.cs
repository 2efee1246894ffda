/*
 * Starts the mod by applying Harmony patches, and defines a vehicle entity that holds a mixer
 * on/off flag and a concrete-or-asphalt mode, along with the game hooks around it. InitMod reads
 * the game build and applies each patch class on its own. It then stores the mod path and ensures
 * the controller exists. The vehicle saves its mixer state after the base vehicle data and routes
 * its start and stop commands to WorkmasterController.SetMixer. Patches register each such vehicle
 * after PostInit, add mixer entries to the seated radial menu, and switch to a cab camera when the
 * player zooms fully in; the cab camera's static state is undone through Restore from both the
 * camera patch and the Detach patch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SELREFEN.Workmaster
{
    public sealed class ModApi : IModApi
    {
        internal const string OwnerId = "com.selrefen.sevendays.workmaster.v1";
        internal const string Version = "1.0.0";

        public void InitMod(Mod mod)
        {
            // Any exception during startup is caught and logged, so later steps are skipped
            // instead of the exception reaching the caller.
            try
            {
                string gameBuild = GameCompat.GameVersion();
                var harmony = new Harmony(OwnerId);
                // Each patch class is applied separately, so a class that fails on this build is
                // logged and skipped while the rest still load.
                GameCompat.PatchEach(harmony, typeof(ModApi).Assembly);
                WorkmasterLiveries.ModPath = mod.Path;
                WorkmasterController.EnsureCreated();
                Debug.Log("[SELREFEN Workmaster] v" + Version + " runtime loaded on " + gameBuild
                    + ". Start mixer: concrete / Start mixer: asphalt / Stop mixer: hold E on the truck, or hold B in the seat;"
                    + " with the mixer on, the drum mixes its mix in the truck's storage."
                    + " Scroll the camera fully in for the cab view.");
            }
            catch (Exception exception)
            {
                Debug.LogError("[SELREFEN Workmaster] Initialization failed closed: " + exception.GetType().Name + ": " + exception.Message);
            }
        }
    }

    internal static class GameCompat
    {
        /// <summary>
        /// Reads the build label by reflection. It tries LongString first as a public instance
        /// field and then as a property, so either shape of the version object works. A missing
        /// member gives null, which falls through to the fallback text.
        /// </summary>
        internal static string GameVersion()
        {
            try
            {
                object info = typeof(Constants).GetField("cVersionInformation",
                    BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                Type type = info?.GetType();
                object value = type?.GetField("LongString",
                    BindingFlags.Public | BindingFlags.Instance)?.GetValue(info)
                    ?? type?.GetProperty("LongString",
                    BindingFlags.Public | BindingFlags.Instance)?.GetValue(info, null);
                // A value that is not a string also gives the fallback text.
                return value as string ?? "an unknown game build";
            }
            catch (Exception)
            {
                return "an unknown game build";
            }
        }

        /// <summary>
        /// Returns how many patch classes failed. A type counts as a patch class only if it carries
        /// a HarmonyPatch attribute, including an inherited one.
        /// </summary>
        internal static int PatchEach(Harmony harmony, Assembly assembly)
        {
            int inactive = 0;
            foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception exception)
                {
                    inactive++;
                    // If the failure wraps another exception, the inner one is logged; otherwise
                    // the exception itself is.
                    Exception inner = exception.InnerException ?? exception;
                    Debug.LogWarning("[SELREFEN Workmaster] Feature off on this game build: " + type.Name
                        + " (" + inner.GetType().Name + ": " + inner.Message + ")");
                }
            }
            return inactive;
        }

        /// <summary>
        /// True only when an instance method, public or not, matches the name and these exact
        /// parameter types. Reflection errors such as an ambiguous match give false instead of
        /// throwing.
        /// </summary>
        internal static bool HasMethod(Type type, string name, params Type[] args)
        {
            try
            {
                return type.GetMethod(name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, args, null) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// MixerOn travels with the entity's written data and decides which start or stop command the
    /// menu offers.
    /// </summary>
    public sealed class EntitySELREFENWorkmaster : EntityVJeep
    {
        public const string StartCommand = "selrefen_mixer_start";
        public const string StartAsphaltCommand = "selrefen_mixer_start_asphalt";
        public const string StopCommand = "selrefen_mixer_stop";
        public const byte ModeConcrete = 0;
        public const byte ModeAsphalt = 1;
        /// <summary>
        /// Data version 1 holds only MixerOn; version 2 adds the MixerMode byte.
        /// </summary>
        private const byte DataVersion = 2;
        public bool MixerOn;
        public byte MixerMode;

        /// <summary>
        /// Appends the version, flag and mode after the base data; Read must take them back in this
        /// same order.
        /// </summary>
        public override void Write(PooledBinaryWriter writer, StreamModeWrite streamMode)
        {
            base.Write(writer, streamMode);
            writer.Write(DataVersion);
            writer.Write(MixerOn);
            writer.Write(MixerMode);
        }

        public override void Read(byte version, PooledBinaryReader reader, StreamModeRead streamMode)
        {
            base.Read(version, reader, streamMode);
            // If the stream ends at the base data, there is no mixer block, so the mixer reads as
            // off and MixerMode keeps its current value.
            if (reader.BaseStream.Position >= reader.BaseStream.Length)
            {
                MixerOn = false;
                return;
            }
            byte dataVersion = reader.ReadByte();
            // An unknown version leaves the rest unread and turns the mixer off.
            if (dataVersion != 1 && dataVersion != DataVersion)
            {
                MixerOn = false;
                return;
            }
            MixerOn = reader.ReadBoolean();
            // Version 1 data has no mode byte, so it loads as concrete.
            MixerMode = dataVersion >= DataVersion ? reader.ReadByte() : ModeConcrete;
            // An out-of-range byte, for example 7, is forced back to concrete (0).
            if (MixerMode > ModeAsphalt) MixerMode = ModeConcrete;
        }

        public override void InitLocalActivationCommands(Action<EntityActivationCommand> _addCallback)
        {
            base.InitLocalActivationCommands(_addCallback);
            _addCallback(new EntityActivationCommand(StartCommand, "service"));
            _addCallback(new EntityActivationCommand(StartAsphaltCommand, "service"));
            _addCallback(new EntityActivationCommand(StopCommand, "service"));
        }

        /// <summary>
        /// Each move anchors on the command moved just before it, which gives the order drive,
        /// concrete start, asphalt start, stop. Swapping these calls changes that order.
        /// </summary>
        public override void ReorderActivationCommands(List<EntityActivationCommand> _commands)
        {
            base.ReorderActivationCommands(_commands);
            MoveActivationCommandAfter(_commands, StartCommand, "drive");
            MoveActivationCommandAfter(_commands, StartAsphaltCommand, StartCommand);
            MoveActivationCommandAfter(_commands, StopCommand, StartAsphaltCommand);
        }

        public override bool AllowActivationCommand(ReadOnlySpan<char> _commandName, EntityPlayerLocal _playerFocusing)
        {
            // Both start commands appear only while the mixer is off, and stop appears only while
            // it is on.
            if (CommandIs(_commandName, StartCommand) || CommandIs(_commandName, StartAsphaltCommand))
            {
                return !MixerOn;
            }
            if (CommandIs(_commandName, StopCommand)) return MixerOn;
            return base.AllowActivationCommand(_commandName, _playerFocusing);
        }

        public override void OnEntityActivated(EntityActivationCommand _command, EntityPlayerLocal _playerFocusing)
        {
            if (CommandIs(_command.commandId, StartCommand))
            {
                WorkmasterController.SetMixer(this, true, ModeConcrete, "the vehicle menu");
                return;
            }
            if (CommandIs(_command.commandId, StartAsphaltCommand))
            {
                WorkmasterController.SetMixer(this, true, ModeAsphalt, "the vehicle menu");
                return;
            }
            if (CommandIs(_command.commandId, StopCommand))
            {
                // Stopping passes the current mode instead of a fixed one.
                WorkmasterController.SetMixer(this, false, MixerMode, "the vehicle menu");
                return;
            }
            base.OnEntityActivated(_command, _playerFocusing);
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "PostInit")]
    internal static class EntityVehiclePostInitPatch
    {
        /// <summary>
        /// Runs after PostInit for every vehicle, but only this vehicle type is registered with the
        /// controller, given its handling and registered with MixerConcrete.
        /// </summary>
        private static void Postfix(EntityVehicle __instance)
        {
            var workmaster = __instance as EntitySELREFENWorkmaster;
            if (workmaster != null)
            {
                WorkmasterController.Register(workmaster);
                WorkmasterController.ApplyHandling(workmaster);
                MixerConcrete.Register(workmaster);
            }
        }
    }

    // The mixer joins the radial menu only while this client is driving the truck.
    [HarmonyPatch(typeof(XUiC_Radial), "SetupMenuData")]
    internal static class XUiCRadialSetupMenuDataPatch
    {
        /// <summary>
        /// HandleMenuCommand handles only these two indices and passes every other index on to the
        /// radial's own handler.
        /// </summary>
        private const int MixerCommandIndex = 201;
        private const int AsphaltCommandIndex = 202;

        private static void Postfix(XUiC_Radial __instance)
        {
            try
            {
                EntitySELREFENWorkmaster workmaster = WorkmasterController.LocallyDrivenWorkmaster();
                if (workmaster == null) return;
                // Comparing the enabled-entry count before and after shows whether an entry was
                // really added. An unchanged count means there was no free slot, and the handler
                // is then left as it was.
                int before = __instance.currentEnabledEntriesCount();
                __instance.CreateRadialEntry(MixerCommandIndex, "ui_game_symbol_service", "UIAtlas", "",
                    Localization.Get(workmaster.MixerOn ? "entitycommand_selrefen_mixer_stop"
                        : "entitycommand_selrefen_mixer_start", false));
                // The asphalt entry is offered only while the mixer is off, because the first
                // entry then reads as a start.
                if (!workmaster.MixerOn)
                {
                    __instance.CreateRadialEntry(AsphaltCommandIndex, "ui_game_symbol_service", "UIAtlas", "",
                        Localization.Get("entitycommand_selrefen_mixer_start_asphalt", false));
                }
                if (__instance.currentEnabledEntriesCount() == before)
                {
                    Debug.LogWarning("[SELREFEN Workmaster] Menu radial has no free slot for the mixer.");
                    return;
                }
                // Replacing the command handler is why HandleMenuCommand must forward unknown
                // indices, so the game's own entries keep working.
                __instance.SetCommonData(GUI_2.UIUtils.GetButtonIconForAction(__instance.xui.playerUI.playerInput.Inventory),
                    new XUiC_Radial.CommandHandlerDelegate(HandleMenuCommand), null, -1);
                __instance.updateRadialButtonPositions();
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[SELREFEN Workmaster] Menu radial entry skipped after " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        private static void HandleMenuCommand(XUiC_Radial sender, int commandIndex, XUiC_Radial.RadialContextAbs context)
        {
            if (commandIndex == MixerCommandIndex || commandIndex == AsphaltCommandIndex)
            {
                EntitySELREFENWorkmaster workmaster = WorkmasterController.LocallyDrivenWorkmaster();
                if (workmaster != null)
                {
                    if (commandIndex == AsphaltCommandIndex)
                    {
                        WorkmasterController.SetMixer(workmaster, true, EntitySELREFENWorkmaster.ModeAsphalt, "the seated menu");
                    }
                    else
                    {
                        // The first entry toggles the mixer: if it is off it starts concrete, and
                        // if it is on it turns off with concrete passed as the mode.
                        WorkmasterController.SetMixer(workmaster, !workmaster.MixerOn, EntitySELREFENWorkmaster.ModeConcrete, "the seated menu");
                    }
                }
                return;
            }
            sender.handleMenuCommand(sender, commandIndex, context);
        }
    }

    [HarmonyPatch(typeof(EntityPlayerLocal), "Detach")]
    internal static class EntityPlayerLocalDetachPatch
    {
        /// <summary>
        /// Runs before the detach, so the cab view is undone while the player is still seated.
        /// </summary>
        private static void Prefix(EntityPlayerLocal __instance)
        {
            try
            {
                EntityVehicleGetCameraOffsetPatch.Leave(__instance);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[SELREFEN Workmaster] Cab camera leave skipped after " + exception.GetType().Name + ": " + exception.Message);
            }
        }
    }

    [HarmonyPatch(typeof(EntityVehicle), "GetCameraOffset")]
    internal static class EntityVehicleGetCameraOffsetPatch
    {
        private const float CabScaleThreshold = 0.31f; // first scroll-IN step
        private const float CabNearClip = 0.22f;
        private const float CabOrbitOffset = 0.02f;
        private const float CabEyeForward = 0.1f;
        /// <summary>
        /// Holds whether the cab view is applied. The postfix compares it with the zoom on every
        /// call and acts only when the two differ.
        /// </summary>
        private static bool cabActive;
        /// <summary>
        /// The near plane saved when the cab view starts. A value of -1 means nothing is saved, and
        /// Restore writes the plane back only when the value is positive.
        /// </summary>
        private static float restoreNearClip = -1f;
        /// <summary>
        /// The player whose body and camera were changed, kept so Restore can undo them when it is
        /// called with null.
        /// </summary>
        private static EntityPlayerLocal hiddenPlayer;
        /// <summary>
        /// Remembers which entity was last logged, so the eye position is logged once each time the
        /// cab view starts.
        /// </summary>
        private static int lastLoggedEntity = -1;

        internal static void Leave(EntityPlayerLocal player)
        {
            if (cabActive) Restore(player);
        }

        private static void HideBody(EntityPlayerLocal player)
        {
            if (player.emodel != null && player.emodel.visible) player.emodel.SetVisible(false, true);
        }

        // The truck's own seat meshes block the cab camera, so they are hidden while it is live.
        private static readonly string[] DriverSeatHiddenInCab = { "ri_seat_back_L", "ri_seat_headrest_L", "ri_seat_seal_L" };
        /// <summary>
        /// Renderers disabled on the truck named by hiddenSeatEntity; an id of -1 means none are
        /// held.
        /// </summary>
        private static readonly List<Renderer> hiddenSeatRenderers = new List<Renderer>();
        private static int hiddenSeatEntity = -1;

        private static void HideDriverSeat(EntitySELREFENWorkmaster truck)
        {
            // The renderer search runs only when the truck changes, and the previous truck's seats
            // are shown again first.
            if (hiddenSeatEntity != truck.entityId)
            {
                ShowDriverSeat();
                hiddenSeatEntity = truck.entityId;
                foreach (Renderer renderer in truck.GetComponentsInChildren<Renderer>(true))
                {
                    if (Array.IndexOf(DriverSeatHiddenInCab, renderer.gameObject.name) >= 0)
                    {
                        hiddenSeatRenderers.Add(renderer);
                    }
                }
            }
            // This pass runs on every call, turning off any cached renderer that is enabled again
            // and skipping any that has been destroyed.
            for (int i = 0; i < hiddenSeatRenderers.Count; i++)
            {
                Renderer renderer = hiddenSeatRenderers[i];
                if (renderer != null && renderer.enabled) renderer.enabled = false;
            }
        }

        private static void ShowDriverSeat()
        {
            for (int i = 0; i < hiddenSeatRenderers.Count; i++)
            {
                if (hiddenSeatRenderers[i] != null) hiddenSeatRenderers[i].enabled = true;
            }
            // Clearing the list and the id makes the next HideDriverSeat search again.
            hiddenSeatRenderers.Clear();
            hiddenSeatEntity = -1;
        }

        /// <summary>
        /// Decides on each call whether the cab view applies, and while it does, moves the driving
        /// eye and replaces the returned offset.
        /// </summary>
        private static void Postfix(EntityVehicle __instance, ref Vector3 __result)
        {
            try
            {
                var truck = __instance as EntitySELREFENWorkmaster;
                if (truck == null) return;
                EntityPlayerLocal player = truck.GetAttachedPlayerLocal();
                // With no local player attached, any leftover cab state is undone through the
                // saved hiddenPlayer.
                if (player == null || player.vp_FPCamera == null)
                {
                    if (cabActive) Restore(null);
                    return;
                }
                // For example, a scale of 0.31 or below turns the cab view on, and 0.5 turns it
                // off.
                bool shouldBeCab = EntityVehicle.cameraDistScale <= CabScaleThreshold;
                if (shouldBeCab != cabActive)
                {
                    cabActive = shouldBeCab;
                    if (cabActive)
                    {
                        // One private camera-plane field while the cab view is
                        // live; restored on the same path.
                        hiddenPlayer = player;
                        if (player.playerCamera != null)
                        {
                            // The old near plane is saved before being lowered to 0.22. Without a
                            // player camera, restoreNearClip stays at -1 and Restore leaves the
                            // plane alone.
                            restoreNearClip = player.playerCamera.nearClipPlane;
                            player.playerCamera.nearClipPlane = CabNearClip;
                        }
                    }
                    else Restore(player);
                }
                if (!cabActive) return;
                // Without a head bone the cab view stays marked active, but nothing is moved on
                // this call.
                Transform headBone = player.emodel != null ? player.emodel.GetHeadTransform() : null;
                if (headBone == null) return;
                HideBody(player);
                HideDriverSeat(truck);
                Vector3 forward = truck.ModelTransform != null ? truck.ModelTransform.forward : player.transform.forward;
                // The eye is placed 0.05 above the head bone and 0.1 forward along the truck, or
                // along the player when the truck has no model transform.
                Vector3 eye = headBone.position + Vector3.up * 0.05f + forward * CabEyeForward;
                player.vp_FPCamera.DrivingPosition = eye;
                // The small forward offset replaces the normal orbit offset while the cab view is
                // active.
                __result = new Vector3(0f, 0f, CabOrbitOffset);
                if (lastLoggedEntity != truck.entityId && truck.ModelTransform != null)
                {
                    lastLoggedEntity = truck.entityId;
                    // The eye is logged in the truck's local space, so the value is the same
                    // wherever the truck stands.
                    Vector3 local = truck.ModelTransform.InverseTransformPoint(eye);
                    Debug.Log("[SELREFEN Workmaster] Cab camera ON for entity " + truck.entityId
                        + ": eye point in vehicle space x " + local.x.ToString("F3")
                        + " y " + local.y.ToString("F3") + " z " + local.z.ToString("F3"));
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[SELREFEN Workmaster] Cab camera skipped after " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        private static void Restore(EntityPlayerLocal player)
        {
            cabActive = false;
            lastLoggedEntity = -1;
            // A null player falls back to hiddenPlayer, the player who was changed when the cab
            // view started.
            if (player == null) player = hiddenPlayer;
            hiddenPlayer = null;
            if (player != null && player.playerCamera != null && restoreNearClip > 0f)
            {
                player.playerCamera.nearClipPlane = restoreNearClip;
            }
            if (player != null && player.emodel != null && !player.emodel.visible) player.emodel.SetVisible(true, true);
            ShowDriverSeat();
            // Reset to -1 so a later Restore without a new cab entry does not write back an old
            // value.
            restoreNearClip = -1f;
            Debug.Log("[SELREFEN Workmaster] Cab camera OFF");
        }
    }
}
