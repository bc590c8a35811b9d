using System;
using System.Collections.Generic;
using System.Reflection;
using FistVR;
using UnityEngine;

namespace SeamlessGrip
{
    /// <summary>
    /// Whether the shooter is aimed through the gun right now, asked from ActionCam, which
    /// tracks it ITSELF — its own camera sitting where the sights are. Nothing here depends on
    /// an alignment threshold or on the sight's aperture, so it works with any gun and any sight.
    ///
    /// A short grace period rides on top: the guard drops the instant the head leaves the
    /// sight line (a step, a shoulder change, anything), and while the gun still sits bang-on
    /// the hand that instant flush would make the very next hand move earn a repose, undoing
    /// the small repose an imperfect catch already gave — so a brief lapse is treated as still
    /// aimed. ~0.35 s is more than a step but shorter than lean-to-aim or a reload glance.
    ///
    /// ActionCam is found by reflection (no hard dependency, which would fault the assembly
    /// where it is absent): the scan runs once, readers cache. -1 means ActionCam is not
    /// installed or has no aim data.
    /// </summary>
    internal static class AimState
    {
        private static Query s_query;
        private static bool s_warnedUnavailable;

        // How long a just-lost aim keeps counting as aimed, in seconds.
        private const float Grace = 0.35f;

        internal static void Bind()
        {
            // Bind stops at the first assembly that defines ActionCam.SharedAimState, whether or
            // not the delegate could be made, so later assemblies are never scanned.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType("ActionCam.SharedAimState", false);
                if (type == null)
                {
                    continue;
                }
                try
                {
                    // The signature is matched exactly (public static, one FVRFireArm argument,
                    // int return) so that CreateDelegate cannot fail on a mismatched overload.
                    MethodInfo method = type.GetMethod("GetState", BindingFlags.Public | BindingFlags.Static,
                        null, new Type[] { typeof(FVRFireArm) }, null);
                    if (method == null || method.ReturnType != typeof(int))
                    {
                        continue;
                    }
                    s_query = (Query)Delegate.CreateDelegate(typeof(Query), method);
                    Plugin.Log.LogInfo("Seamless Grip: using ActionCam's sight alignment (catch held while aiming, eases back after).");
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning("Seamless Grip: ActionCam's sight alignment could not be read; " +
                        "every catch eases back as before. " + exception.Message);
                }
                return;
            }
            Plugin.Log.LogInfo("Seamless Grip: ActionCam not installed; every catch eases back as your hands " +
                "move (no aim detection).");
        }

        // Returned:
        //    1  looking through those sights
        //    0  not
        //   -1  no ActionCam, or its aim data is not available yet (until ActionCam has a
        //       camera; that stays the case while its aim view is switched off)
        internal static int Read(FVRFireArm firearm)
        {
            if (firearm == null || s_query == null)
            {
                return -1;
            }
            int state;
            try
            {
                state = s_query(firearm);
            }
            catch (Exception exception)
            {
                // A throwing query is dropped for the rest of the session: every later call
                // returns -1 at once instead of throwing and logging again each frame.
                s_query = null;
                Plugin.Log.LogWarning("Seamless Grip: ActionCam's sight alignment failed; every catch " +
                    "eases back as before. " + exception.Message);
                return -1;
            }
            if (state < 0)
            {
                if (!s_warnedUnavailable && Plugin.DebugLog.Value)
                {
                    Plugin.Log.LogInfo("Seamless Grip: ActionCam reports no aim data (aim view off or no player yet); catches ease back as before.");
                }
                // Set even when debug logging is off, so the note is written at most once and
                // never later, even if logging is turned on afterwards.
                s_warnedUnavailable = true;
                return -1;
            }
            if (state == 1)
            {
                // The table keeps guns alive and is never pruned per entry; clearing it once it
                // passes 16 bounds it, at the cost of dropping every gun's grace at that moment.
                if (s_lastAligned.Count > 16)
                {
                    s_lastAligned.Clear();
                }
                s_lastAligned[firearm] = Time.time;
                return 1;
            }
            // Not aimed THIS frame. A brief lapse (a step, a shoulder change, anything) is
            // treated as still aimed; more than the grace window counts as lowered.
            float at;
            // Example: aligned at t = 10.00, read at t = 10.30 gives 0.30 < 0.35, still 1; at t =
            // 10.40 it gives 0.
            if (s_lastAligned.TryGetValue(firearm, out at) && Time.time - at < Grace)
            {
                return 1;
            }
            return 0;
        }

        private static readonly Dictionary<FVRFireArm, float> s_lastAligned =
            new Dictionary<FVRFireArm, float>();

        private delegate int Query(FVRFireArm firearm);
    }
}
