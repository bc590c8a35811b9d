/*
 * Plugin entry point: reads the mod's settings, connects the optional ActionCam aim query, and
 * applies the Harmony patches in Grip. Every setting is held in a static ConfigEntry so the
 * patches and helpers can read the live value. Awake depends on order: the log is set before
 * anything logs through it, AimState binds before the patches can call Read, and the one-time
 * settings migration runs before the patches read AppliesTo.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using FistVR;
using UnityEngine;

namespace SeamlessGrip
{
    /// <summary>
    /// The soft dependency loads ActionCam first when it is installed, so its assembly is already
    /// present when AimState.Bind searches for it. Without ActionCam, this plugin still loads.
    /// </summary>
    [BepInPlugin("synelio.h3vr.seamlessgrip", "Seamless Grip", "1.0.0")]
    [BepInDependency("synelio.h3vr.actioncam", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<Guns> AppliesTo;
        internal static ConfigEntry<float> Share;
        internal static ConfigEntry<float> TurnShare;
        internal static ConfigEntry<float> MinSpeed;
        internal static ConfigEntry<bool> DebugLog;
        internal static ConfigEntry<bool> DebugVisuals;

        public enum Guns
        {
            BoltActions,
            BoltAndLeverActions,
            AllLongGuns,
            AllGuns
        }

        private void Awake()
        {
            // Assigned first because AimState and the patches log through Plugin.Log.
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Re-grabbing the grip while you aim through a sight (ActionCam's own aim detection) does not move the gun, and it stays put while\n" +
                "you keep aiming; once you stop aiming it eases back onto your hand as you move. Not aiming: the game's grab. Without ActionCam\n" +
                "(or with its aim view off) every catch is kept and eases back as you move. false = the game's snap.\n" +
                "Example: Enabled = false");
            AppliesTo = Config.Bind("General", "Applies to", Guns.AllGuns,
                "Which guns. BoltActions = bolt-action rifles. BoltAndLeverActions = also lever actions. AllLongGuns = every gun that is not a\n" +
                "handgun. AllGuns = every gun.\n" +
                "Example: Applies to = BoltAndLeverActions");
            // The range limits the share to 0 to 1. MinSpeed below has no range, so negative
            // values are accepted as written.
            Share = Config.Bind("Drift", "Share of hand speed", 0.30f, new ConfigDescription(
                "While the gun is still off your hand and your hand moves, this share of the hand's movement goes to bringing\n" +
                "the gun back onto it (along that same direction only). 0.3 = the gun moves 70 % as far as your hand until it sits right.\n" +
                "Example: Share of hand speed = 0.15 (slower, harder to notice)",
                new AcceptableValueRange<float>(0f, 1f)));
            TurnShare = Config.Bind("Drift", "Share of hand turn", 0.30f, new ConfigDescription(
                "The same for turning: this share of your hand's turn (about the axis it turns about) goes to turning the gun\n" +
                "back to how it sits in a hand.\n" +
                "Example: Share of hand turn = 0.15",
                new AcceptableValueRange<float>(0f, 1f)));
            MinSpeed = Config.Bind("Drift", "Ignore hand speed under (m/s)", 0.03f,
                "Hand shake slower than this moves nothing (aiming stays still). Turning uses ten times this in radians a second.\n" +
                "Example: Ignore hand speed under (m/s) = 0.05");
            // A one-time flag stored in the config file. The migration sees only the first load
            // with the flag false.
            ConfigEntry<bool> migrated = Config.Bind("Debug", "Spec 332 migrated", false,
                "Set by the mod once it moved Applies to to AllGuns. Example: true");
            // Only a value that is still BoltActions is widened to AllGuns. The flag is set either
            // way, so a player who later picks BoltActions keeps that choice.
            if (!migrated.Value)
            {
                if (AppliesTo.Value == Guns.BoltActions)
                {
                    AppliesTo.Value = Guns.AllGuns;
                }
                migrated.Value = true;
            }
            DebugLog = Config.Bind("Debug", "Log", false,
                "Writes a line on each seamless re-grab (gun, offset) and when the gun sits on the hand again.\n" +
                "Example: Log = true");
            DebugVisuals = Config.Bind("Debug", "Visualize grip motion", false,
                "Draw grip/hand/retained XYZ axes above the gun, plus cyan hand motion, white actual gun motion and magenta correction.\n" +
                "Translation arrows and rotation arcs are magnified 8 times. Example: Visualize grip motion = true");
            Harmony harmony = new Harmony("synelio.h3vr.seamlessgrip");
            // Must run before the patches are applied, because patched code reaches AimState.Read
            // and gets -1 until a query is bound.
            AimState.Bind();
            // Applies only the Harmony patches declared on Grip, not every patch in the assembly.
            harmony.PatchAll(typeof(Grip));
            if (DebugLog.Value)
            {
                Log.LogInfo("Seamless Grip ready (main-grip catch from a fixed handguard; kept while aiming via ActionCam; virtual stock preserved).");
            }
        }
    }
}
