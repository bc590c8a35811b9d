using System;
using System.IO;
using BepInEx;
using FistVR;
using HarmonyLib;
using SeamlessGrip;
using UnityEngine;
using Xunit;

// The plug-in, the config and the scene are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeamlessGrip.Tests
{
    /// <summary>
    /// Does the host's part for a test: loads the plug-in as the mod loader does, with its
    /// config in a folder of its own, and builds a gun whose fore-grip the left hand holds.
    /// </summary>
    internal sealed class Scene
    {
        internal const float Step = 1f / 90f;
        internal readonly StringWriter Log = new StringWriter();
        internal readonly string ConfigFile;
        internal FVRFireArm Gun;
        internal FVRViveHand Left;
        internal FVRViveHand Right;

        internal Scene(string config)
        {
            // The last test's objects go, and its patches, which would run twice otherwise.
            foreach (Transform transform in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                UnityEngine.Object.Destroy(transform.gameObject);
            }
            new Harmony("synelio.h3vr.seamlessgrip").UnpatchAll("synelio.h3vr.seamlessgrip");
            GM.CurrentPlayerBody = null;
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            ConfigFile = Path.Combine(Paths.ConfigPath, "synelio.h3vr.seamlessgrip.cfg");
            if (config != null)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                File.WriteAllText(ConfigFile, config);
            }
            Console.SetOut(Log);
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        internal Transform Grip { get { return Gun.PoseOverride; } }
        internal float Gap { get { return (Right.Input.Pos - Grip.position).magnitude; } }
        internal float Turn { get { return Quaternion.Angle(Right.Input.Rot, Grip.rotation); } }

        internal void HoldHandguard(Type gun, Type handguard)
        {
            Gun = (FVRFireArm)Add(gun, null);
            Gun.transform.position = new Vector3(0f, 1.4f, 0.3f);
            Gun.PoseOverride = Add(typeof(Transform), Gun.transform).transform;
            Gun.PoseOverride.localPosition = new Vector3(0f, -0.05f, 0f);
            FVRAlternateGrip grip = (FVRAlternateGrip)Add(handguard, Gun.transform);
            grip.transform.localPosition = new Vector3(0f, -0.02f, 0.3f);
            grip.PrimaryObject = Gun;
            Left = new GameObject("Left").AddComponent<FVRViveHand>();
            Right = new GameObject("Right").AddComponent<FVRViveHand>();
            Left.OtherHand = Right;
            Right.OtherHand = Left;
            Left.Input.Pos = grip.transform.position;
            Run(0.2f);
            grip.BeginInteraction(Left);
            Run(0.5f);
        }

        // The right hand takes the main grip 4 cm behind it and turned 5 degrees about up.
        internal void Catch()
        {
            Right.Input.Pos = Grip.position + Grip.rotation * new Vector3(0f, 0f, -0.04f);
            Right.Input.Rot = Quaternion.AngleAxis(5f, Vector3.up) * Grip.rotation;
            Run(Step);
            Gun.BeginInteraction(Right);
        }

        // The right hand moves at the velocity and turns about up at the rate, in degrees a second.
        internal void Move(Vector3 velocity, float turn, float seconds)
        {
            for (float t = 0f; t < seconds - Step / 2f; t += Step)
            {
                Right.Input.Pos = Right.Input.Pos + velocity * Step;
                Right.Input.Rot = Quaternion.AngleAxis(turn * Step, Vector3.up) * Right.Input.Rot;
                FrameLoop.Step(Step);
            }
        }

        internal void Run(float seconds)
        {
            Move(Vector3.zero, 0f, seconds);
        }

        private static Component Add(Type type, Transform parent)
        {
            GameObject gameObject = new GameObject(type.Name);
            gameObject.transform.SetParent(parent, false);
            return type == typeof(Transform) ? gameObject.transform :
                (Component)typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(type).Invoke(gameObject, null);
        }
    }
}
