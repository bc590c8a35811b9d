using System;
using System.Linq;
using System.Reflection;
using FistVR;
using SeamlessGrip;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Plays the host's part of a catch: loads the plug-in as the mod loader does (settings in
    /// BepInEx/config under the working directory), builds a bolt-action rifle and two hands,
    /// lets the left hand take the fore-grip, has the right hand catch the main grip a little
    /// off it, holds still, then moves the hand toward the gun until the gun sits in it.
    /// --actioncam loads ActionCam as if the mod were installed; --aim puts the head on the
    /// sight line for the catch and takes it off later.
    /// </summary>
    internal static class Program
    {
        private const float Step = 1f / 90f;
        private static BoltActionRifle s_gun;
        private static FVRViveHand s_right;
        private static Transform s_head;
        private static bool s_aiming;
        private static Vector3 s_catchPosition;

        private static void Main(string[] args)
        {
            if (args.Contains("--actioncam"))
            {
                // Loaded before the plug-in wakes, so its aim query is found when it binds.
                Assembly.Load("ActionCam");
            }
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();

            s_head = new GameObject("Head").transform;
            s_head.position = new Vector3(0f, 1.65f, -0.1f);
            GM.CurrentPlayerBody = new FVRPlayerBody { Head = s_head };
            s_gun = new GameObject("BoltActionRifle").AddComponent<BoltActionRifle>();
            s_gun.transform.position = new Vector3(0f, 1.4f, 0.3f);
            s_gun.PoseOverride = new GameObject("Grip").transform;
            s_gun.PoseOverride.SetParent(s_gun.transform, false);
            s_gun.PoseOverride.localPosition = new Vector3(0f, -0.05f, 0f);
            FVRAlternateGrip handguard = new GameObject("Handguard").AddComponent<FVRAlternateGrip>();
            handguard.transform.SetParent(s_gun.transform, false);
            handguard.transform.localPosition = new Vector3(0f, -0.02f, 0.3f);
            handguard.PrimaryObject = s_gun;
            FVRViveHand left = new GameObject("LeftHand").AddComponent<FVRViveHand>();
            s_right = new GameObject("RightHand").AddComponent<FVRViveHand>();
            left.OtherHand = s_right;
            s_right.OtherHand = left;
            left.Input.Pos = handguard.transform.position;
            s_right.Input.Pos = new Vector3(0.25f, 1.1f, 0f);
            Run(0.2f);

            handguard.BeginInteraction(left);
            Run(1f);
            Console.WriteLine("Left hand holds the fore-grip; the gun has settled.");

            Transform grip = s_gun.PoseOverride;
            s_right.Input.Pos = grip.position + grip.rotation * new Vector3(0f, 0f, -0.04f);
            s_right.Input.Rot = Quaternion.AngleAxis(5f, Vector3.up) * grip.rotation;
            s_aiming = args.Contains("--aim");
            Run(Step);
            s_catchPosition = s_gun.transform.position;
            s_gun.BeginInteraction(s_right);
            Print("caught");
            // With "Visualize grip motion" on, the drawing appears from the frame after the catch.
            Run(2 * Step);
            TextMesh[] labels = UnityEngine.Object.FindObjectsOfType<TextMesh>();
            if (labels.Length > 0)
            {
                Console.WriteLine("Drawn: " + string.Join(", ", labels.Select(t => t.text)) + "; " +
                    UnityEngine.Object.FindObjectsOfType<LineRenderer>().Count(l => l.enabled) + " lines.");
            }
            Run(0.5f);
            Print("hands still 0.5 s");

            if (s_aiming)
            {
                Move(0.3f);
                Run(0.1f);
                Print("hand moved 7.5 cm toward the gun while aiming");
                s_aiming = false;
                s_head.position = new Vector3(0f, 1.65f, -0.1f);
                Run(0.5f);
                Print("stopped aiming 0.5 s ago");
            }
            for (int i = 0; i < 12 && ((s_right.Input.Pos - grip.position).magnitude > 0.0005f ||
                Quaternion.Angle(s_right.Input.Rot, grip.rotation) > 0.2f); i++)
            {
                Move(0.1f);
                Run(0.1f);
                Print("hand moved up to 2.5 cm and turned 3 deg toward the grip");
            }
        }

        // Hand travel at 25 cm/s and turn at 30 deg/s, toward where the grip is now.
        private static void Move(float seconds)
        {
            Transform grip = s_gun.PoseOverride;
            // Once the grip is on the hand, only the turn is left.
            Vector3 gap = grip.position - s_right.Input.Pos;
            Vector3 toward = gap.magnitude > 0.001f ? gap.normalized : Vector3.zero;
            float angle;
            Vector3 axis;
            (grip.rotation * Quaternion.Inverse(s_right.Input.Rot)).ToAngleAxis(out angle, out axis);
            for (float t = 0f; t < seconds - Step / 2f; t += Step)
            {
                s_right.Input.Pos = s_right.Input.Pos + toward * (0.25f * Step);
                s_right.Input.Rot = Quaternion.AngleAxis(30f * Step, axis) * s_right.Input.Rot;
                Run(Step);
            }
        }

        private static void Run(float seconds)
        {
            for (float t = 0f; t < seconds - Step / 2f; t += Step)
            {
                FrameLoop.Step(Step);
                // While aiming, the head follows the gun's sight line.
                if (s_aiming)
                {
                    s_head.position = s_gun.transform.position - s_gun.transform.rotation * Vector3.forward * 0.35f;
                }
            }
        }

        private static void Print(string phase)
        {
            Transform grip = s_gun.PoseOverride;
            Console.WriteLine(phase + ": grip " + ((s_right.Input.Pos - grip.position).magnitude * 100f).ToString("0.00") + " cm / " +
                Quaternion.Angle(s_right.Input.Rot, grip.rotation).ToString("0.0") + " deg from the hand; gun moved " +
                ((s_gun.transform.position - s_catchPosition).magnitude * 100f).ToString("0.00") + " cm since the catch.");
        }
    }
}
