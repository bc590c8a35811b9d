/*
 * Tests the Seamless Grip plug-in end to end through the Scene helper: config writing and one-time
 * migration, which guns and grips a catch applies to, easing back as the hand moves, log lines,
 * the ActionCam aiming hold, and the debug drawing. Each test builds a fresh Scene from raw config
 * text, has the left hand hold a fore-grip, has the right hand catch the main grip 4 cm back and 5
 * degrees off, then steps frames and measures Gap and Turn. Shared state is read directly: Grip's
 * private static s_active map through reflection and the static Plugin.DebugVisuals entry.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using FistVR;
using UnityEngine;
using Xunit;

namespace SeamlessGrip.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Expected section/key pairs in the order they appear in the written file; the comparison
        /// is positional, so adding, dropping or reordering a setting fails the test.
        /// </summary>
        private static readonly string[] s_settings =
        {
            "General/Enabled", "General/Applies to", "Drift/Share of hand speed", "Drift/Share of hand turn",
            "Drift/Ignore hand speed under (m/s)", "Debug/Spec 332 migrated", "Debug/Log", "Debug/Visualize grip motion"
        };

        [Fact]
        public void Loading_writes_every_setting_and_readies_the_hooks()
        {
            Scene scene = new Scene("[Debug]\nLog = true\n");
            string[] lines = File.ReadAllLines(scene.ConfigFile);
            string section = null;
            var found = new System.Collections.Generic.List<string>();
            // Tracks the current [section] and records each uncommented "key = value" line as
            // section/key, so "Log = true" under [Debug] becomes "Debug/Log".
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("["))
                {
                    section = lines[i].Trim('[', ']');
                }
                else if (lines[i].Contains(" = ") && !lines[i].StartsWith("#"))
                {
                    // The line directly above every setting must be a "## " description line.
                    Assert.StartsWith("## ", lines[i - 1]);
                    found.Add(section + "/" + lines[i].Substring(0, lines[i].IndexOf(" = ")));
                }
            }
            Assert.Equal(s_settings, found);
            // The value supplied before loading must survive the rewrite of the file.
            Assert.Contains("Log = true", lines);
            string log = scene.Log.ToString();
            Assert.DoesNotContain("Seamless capture disabled", log);
            Assert.Contains("[Info   :Seamless Grip] Seamless Grip: final motion target hooks ready", log);
            Assert.Contains("[Info   :Seamless Grip] Seamless Grip ready", log);
        }

        /// <summary>
        /// With the flag false, BoltActions is rewritten to AllGuns; with it already true, the
        /// value stays. Both cases end with the flag set to true.
        /// </summary>
        [Theory]
        [InlineData("false", "AllGuns")]
        [InlineData("true", "BoltActions")]
        public void Loading_moves_bolt_actions_to_all_guns_once(string migrated, string appliesTo)
        {
            Scene scene = new Scene("[General]\nApplies to = BoltActions\n[Debug]\nSpec 332 migrated = " + migrated + "\n");
            string[] lines = File.ReadAllLines(scene.ConfigFile);
            Assert.Contains("Applies to = " + appliesTo, lines);
            Assert.Contains("Spec 332 migrated = true", lines);
        }

        [Fact]
        public void Catching_the_main_grip_from_the_handguard_leaves_the_gun_put_until_let_go()
        {
            Scene scene = new Scene(null);
            scene.HoldHandguard(typeof(BoltActionRifle), typeof(FVRAlternateGrip));
            Vector3 before = scene.Gun.transform.position;
            // Catch puts the right hand 4 cm behind the pose override and turned 5 degrees, which
            // is where the 0.04 and 5 expected below come from.
            scene.Catch();
            scene.Run(0.5f);
            Assert.True((scene.Gun.transform.position - before).magnitude < 0.0005f);
            Assert.Equal(0.04f, scene.Gap, 0.0005f);
            Assert.Equal(5f, scene.Turn, 0.05f);

            // Letting go or destroying the gun ends the catch.
            IDictionary active = (IDictionary)typeof(Grip).GetField("s_active", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // s_active is treated as a map keyed by the gun.
            Assert.True(active.Contains(scene.Gun));
            scene.Gun.EndInteraction(scene.Right);
            Assert.False(active.Contains(scene.Gun));
            scene.Catch();
            Assert.True(active.Contains(scene.Gun));
            UnityEngine.Object.Destroy(scene.Gun.gameObject);
            // No frame is run between Destroy and this check, so the entry must be gone at once.
            Assert.Empty(active);
        }

        /// <summary>
        /// Each row pairs a gun type with one config line and whether the catch keeps the gun: a
        /// LeverActionFirearm needs BoltAndLeverActions, a plain FVRFireArm needs AllLongGuns, and
        /// a Handgun needs AllGuns.
        /// </summary>
        [Theory]
        [InlineData(typeof(BoltActionRifle), "Enabled = false", false)]
        [InlineData(typeof(LeverActionFirearm), "Applies to = BoltActions", false)]
        [InlineData(typeof(LeverActionFirearm), "Applies to = BoltAndLeverActions", true)]
        [InlineData(typeof(FVRFireArm), "Applies to = BoltAndLeverActions", false)]
        [InlineData(typeof(FVRFireArm), "Applies to = AllLongGuns", true)]
        [InlineData(typeof(Handgun), "Applies to = AllLongGuns", false)]
        [InlineData(typeof(Handgun), "Applies to = AllGuns", true)]
        public void Settings_choose_which_guns_are_caught(Type gun, string setting, bool kept)
        {
            // The flag is set so migration does not turn BoltActions into AllGuns before the row's
            // setting is checked.
            Scene scene = new Scene("[General]\n" + setting + "\n[Debug]\nSpec 332 migrated = true\n");
            scene.HoldHandguard(gun, typeof(FVRAlternateGrip));
            Assert.Equal(kept, Kept(scene));
        }

        [Theory]
        [InlineData("pivot locked")]
        [InlineData("bipod")]
        [InlineData("spawn locked")]
        [InlineData("quickbelted")]
        [InlineData("pump")]
        [InlineData("fore-handle")]
        public void Fixed_poses_pinned_guns_and_moving_grips_get_the_games_grab(string what)
        {
            Scene scene = new Scene(null);
            // HoldHandguard casts this type to FVRAlternateGrip, so each handguard type must
            // derive from it.
            scene.HoldHandguard(typeof(BoltActionRifle), what == "pump" ? typeof(TubeFedShotgunHandle) :
                what == "fore-handle" ? typeof(ClosedBoltForeHandle) : typeof(FVRAlternateGrip));
            // These states are set after the fore-grip is held but before Kept makes the catch.
            scene.Gun.IsPivotLocked = what == "pivot locked";
            scene.Gun.Bipod = what == "bipod" ? new FVRFireArmBipod { IsBipodActive = true } : null;
            scene.Gun.m_isSpawnLock = what == "spawn locked";
            scene.Gun.QuickbeltSlot = what == "quickbelted" ? new FVRQuickBeltSlot() : null;
            Assert.False(Kept(scene));
        }

        [Fact]
        public void Moving_the_hand_toward_the_gun_eases_it_back_by_its_share()
        {
            Scene scene = new Scene(null);
            scene.HoldHandguard(typeof(BoltActionRifle), typeof(FVRAlternateGrip));
            scene.Catch();
            scene.Run(0.2f);
            Vector3 toward = scene.Grip.rotation * Vector3.forward;
            // 2 cm toward the gun takes 0.3 of it, 6 mm, off the 4 cm gap.
            scene.Move(toward * 0.2f, 0f, 0.1f);
            scene.Run(0.3f);
            Assert.Equal(0.034f, scene.Gap, 0.0005f);
            // Moving away never grows it, and under 0.03 m/s nothing moves.
            scene.Move(-toward * 0.2f, 0f, 0.1f);
            // This crawl covers 1 cm in 0.5 s, but at 0.02 m/s it stays below the 0.03 m/s floor.
            scene.Move(toward * 0.02f, 0f, 0.5f);
            scene.Run(0.3f);
            Assert.Equal(0.034f, scene.Gap, 0.0005f);
            // 10 degrees turned back toward the gun takes 3 off the 5 degrees.
            scene.Move(Vector3.zero, -60f, 1f / 6f);
            scene.Run(0.3f);
            Assert.Equal(2f, scene.Turn, 0.1f);
            // Turning must leave the positional gap untouched.
            Assert.Equal(0.034f, scene.Gap, 0.0005f);
        }

        [Fact]
        public void Log_tells_of_the_catch_its_offset_and_the_alignment()
        {
            Scene scene = new Scene("[Debug]\nLog = true\n");
            scene.HoldHandguard(typeof(BoltActionRifle), typeof(FVRAlternateGrip));
            scene.Catch();
            scene.Run(0.1f);
            // Scene clears GM.CurrentPlayerBody, so there is no head to judge aim by.
            Assert.Contains("Seamless Grip: BoltActionRifle main grip caught (no aim data: eases back as you move)", scene.Log.ToString());
            Assert.Contains("Seamless Grip: BoltActionRifle retained 4.0 cm", scene.Log.ToString());
            Assert.DoesNotContain("aligned", scene.Log.ToString());
            // 15 cm and 20 degrees toward the gun take all of 4 cm and 5 degrees.
            scene.Move(scene.Grip.rotation * Vector3.forward * 0.2f, 0f, 0.75f);
            scene.Move(Vector3.zero, -60f, 1f / 3f);
            // Only the message prefix is checked; the duration that follows varies.
            Assert.Contains("Seamless Grip: BoltActionRifle aligned after", scene.Log.ToString());
        }

        [Fact]
        public void With_ActionCam_a_catch_made_while_aiming_holds_until_aiming_stops()
        {
            // Only this test loads ActionCam; once loaded it stays for the process.
            Assert.Contains("ActionCam not installed", new Scene(null).Log.ToString());
            // The assembly is loaded by name, and every Scene built afterwards finds it.
            Assembly.Load("ActionCam");
            Scene scene = new Scene(null);
            Assert.Contains("using ActionCam's sight alignment", scene.Log.ToString());
            // No player head, no aim data: the catch is kept and eases back, as without ActionCam.
            scene.HoldHandguard(typeof(BoltActionRifle), typeof(FVRAlternateGrip));
            Assert.True(Kept(scene));

            // A new Scene resets GM.CurrentPlayerBody to null, so the head is attached after it.
            scene = new Scene(null);
            scene.HoldHandguard(typeof(BoltActionRifle), typeof(FVRAlternateGrip));
            Transform head = new GameObject("Head").transform;
            GM.CurrentPlayerBody = new FVRPlayerBody { Head = head };
            Vector3 forward = scene.Gun.transform.rotation * Vector3.forward;
            // The aimed head sits 35 cm behind the gun along its forward axis; the lowered head is
            // 30 cm above that.
            Vector3 aimed = scene.Gun.transform.position - forward * 0.35f;
            Vector3 lowered = aimed + Vector3.up * 0.3f;
            // Not aimed: the game's grab.
            head.position = lowered;
            Assert.False(Kept(scene));

            scene.Gun.EndInteraction(scene.Right);
            // Half a second after letting go gives the released gun time to settle before the
            // aimed catch.
            scene.Run(0.5f);
            head.position = aimed;
            scene.Catch();
            scene.Move(forward * 0.2f, 0f, 0.1f);
            scene.Run(0.2f);
            // While aiming, the 2 cm push toward the gun takes nothing off the gap.
            Assert.Equal(0.04f, scene.Gap, 0.0005f);
            // A lapse shorter than 0.35 s still holds; a longer one eases back; aiming again holds.
            head.position = lowered;
            // The head is lowered for only 0.2 s here, under the 0.35 s limit, so 4 cm of motion
            // still leaves 4 cm.
            scene.Move(forward * 0.2f, 0f, 0.2f);
            head.position = aimed;
            scene.Run(0.2f);
            Assert.Equal(0.04f, scene.Gap, 0.0005f);
            head.position = lowered;
            scene.Run(0.4f);
            scene.Move(forward * 0.2f, 0f, 0.1f);
            scene.Run(0.2f);
            // After 0.4 s lowered the hold has lapsed, so a 2 cm push takes 6 mm off.
            Assert.Equal(0.034f, scene.Gap, 0.0005f);
            head.position = aimed;
            scene.Move(forward * 0.2f, 0f, 0.1f);
            scene.Run(0.2f);
            // Once aiming resumes, the same push takes nothing further.
            Assert.Equal(0.034f, scene.Gap, 0.0005f);
        }

        [Fact]
        public void Visualize_grip_motion_draws_the_catch_until_turned_off_or_let_go()
        {
            Scene scene = new Scene("[Debug]\nVisualize grip motion = true\n");
            scene.HoldHandguard(typeof(BoltActionRifle), typeof(FVRAlternateGrip));
            scene.Catch();
            scene.Run(0.2f);
            // The label texts are compared in sequence, so the labels must be found in this order.
            TextMesh[] labels = UnityEngine.Object.FindObjectsOfType<TextMesh>();
            Assert.Equal(new[] { "GRIP", "HAND", "RETAINED TARGET", "MOVE x8: hand / gun / correction",
                "TURN x8: cyan hand | white gun | magenta correction", "Retained 4.0 cm / 5.0 deg" }, labels.Select(l => l.text));
            // Each triad is drawn 24 cm above its pose, its name 5.5 cm above that; the kept
            // offset puts the retained target where the hand is.
            LineRenderer[] lines = UnityEngine.Object.FindObjectsOfType<LineRenderer>();
            Vector3 lift = Vector3.up * 0.24f;
            Quaternion[] rotations = { scene.Grip.rotation, scene.Right.Input.Rot };
            // The retained target shares the hand's origin because the kept offset places it
            // exactly where the hand is.
            Vector3[] origins = { scene.Grip.position + lift, scene.Right.Input.Pos + lift, scene.Right.Input.Pos + lift };
            for (int i = 0; i < 3; i++)
            {
                Assert.True((labels[i].transform.position - origins[i] - Vector3.up * 0.055f).magnitude < 0.001f, labels[i].text);
            }
            for (int i = 0; i < 2; i++)
            {
                // The red line is the x axis of the triad, 4.5 cm long along the pose's right.
                Vector3 x = origins[i] + rotations[i] * Vector3.right * 0.045f;
                Assert.Contains(lines, l => l.enabled && l.startColor.Equals(Color.red) &&
                    (l.GetPosition(0) - origins[i]).magnitude < 0.001f && (l.GetPosition(1) - x).magnitude < 0.001f);
            }

            // Single requires exactly one drawing while the catch is active.
            GripDebug drawing = UnityEngine.Object.FindObjectsOfType<GripDebug>().Single();
            Plugin.DebugVisuals.Value = false;
            scene.Run(Scene.Step);
            // Unity's overloaded == reports a destroyed object as null.
            Assert.True(drawing == null);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<TextMesh>());
            Plugin.DebugVisuals.Value = true;
            // Turning the setting back on must rebuild the drawing while the gun is still held.
            scene.Run(Scene.Step);
            drawing = UnityEngine.Object.FindObjectsOfType<GripDebug>().Single();
            scene.Gun.EndInteraction(scene.Right);
            scene.Run(Scene.Step);
            Assert.True(drawing == null);
        }

        // Whether a catch leaves the gun where it was, rather than the game's grab that glides
        // it into the hand.
        private static bool Kept(Scene scene)
        {
            Vector3 before = scene.Gun.transform.position;
            scene.Catch();
            scene.Run(0.5f);
            // The 1 mm limit separates a kept gun from one the game's grab has pulled toward the
            // hand.
            return (scene.Gun.transform.position - before).magnitude < 0.001f;
        }
    }
}
