/*
 * Keeps a firearm's physics target continuous when its main grip is grabbed while the other hand
 * already holds the handguard, instead of letting the gun jump to the new hand. Transpiled hooks
 * inside FU send the final position and rotation targets through AdjustPosition and
 * AdjustRotation. Before a catch, these hooks record the targets in s_previous; after a catch,
 * they subtract a kept offset and turn. The BeginInteraction prefix snapshots the pre-catch target
 * and the support hand pose, and the postfix registers that State in s_active. The FVRUpdate
 * postfix then holds the kept pose while AimState reads 1, or else eases it away and drops the
 * state once it is nearly zero.
 */
namespace SeamlessGrip
{
    using System.Collections.Generic;
    using System.Reflection.Emit;
    using FistVR;
    using HarmonyLib;
    using UnityEngine;

    [HarmonyPatch]
    internal static class Grip
    {
        /// <summary>
        /// Per-catch data for one object, created in BeginPre and stored in s_active by BeginPost.
        /// Offset and Turn live in the object's local frame so they rotate with the gun; the Catch
        /// and Support fields are snapshots taken just before the catch.
        /// </summary>
        internal sealed class State
        {
            /// <summary>
            /// Local-frame amount subtracted from the position target; set on the first physics
            /// update after a catch, then shrunk by Ease.
            /// </summary>
            public Vector3 Offset;
            /// <summary>
            /// Local-frame rotation removed from the rotation target; identity means nothing is
            /// kept.
            /// </summary>
            public Quaternion Turn = Quaternion.identity;
            public bool PositionCaptured;
            public bool RotationCaptured;
            /// <summary>
            /// Time.time at the catch, used only to report how long alignment took.
            /// </summary>
            public float Since;
            /// <summary>
            /// Unadjusted targets from the latest physics update, stored alongside the adjusted
            /// ones.
            /// </summary>
            public Vector3 RawTranslation;
            public Quaternion RawRotation = Quaternion.identity;
            /// <summary>
            /// Last easing step applied by Ease, reset to zero at the start of each of its passes
            /// after capture.
            /// </summary>
            public Vector3 CorrectionStep;
            public Vector3 CorrectionTurn;
            public GripDebug Visual;
            /// <summary>
            /// Where the recorded pre-catch target would have put the object: the current pose plus
            /// the last recorded translation, or the rotation delta applied on the left.
            /// </summary>
            public Vector3 CatchPosition;
            public Quaternion CatchRotation;
            public FVRViveHand Support;
            /// <summary>
            /// The support hand's m_handPos and m_handRot as they were before BeginInteraction ran,
            /// so later support-hand motion can be measured from them.
            /// </summary>
            public Vector3 SupportPosition;
            public Quaternion SupportRotation;
            /// <summary>
            /// Whether AdjustPosition and AdjustRotation read the support hand's OneEuro-filtered
            /// input or its raw input, matching the object's own filter settings.
            /// </summary>
            public bool FilterSupportPosition;
            public bool FilterSupportRotation;
            /// <summary>
            /// True while AimState reads 1; Ease then leaves the kept pose unchanged.
            /// </summary>
            public bool Holding;
        }

        /// <summary>
        /// The most recent FU targets seen while the object is held by its alternate grip and the
        /// other hand could catch it. At is the Time.fixedTime of the last write.
        /// </summary>
        private sealed class MotionTarget
        {
            public Vector3 Translation;
            public Quaternion Rotation;
            public bool HasPosition;
            public bool HasRotation;
            public float At;
        }

        private static readonly Dictionary<FVRPhysicalObject, State> s_active = new Dictionary<FVRPhysicalObject, State>();
        private static readonly Dictionary<FVRPhysicalObject, MotionTarget> s_previous = new Dictionary<FVRPhysicalObject, MotionTarget>();
        /// <summary>
        /// Reflection handles on private members. A null handle turns off the feature that uses it
        /// instead of throwing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_savedGrip = AccessTools.Field(typeof(FVRPhysicalObject), "savedGrip");
        private static readonly System.Reflection.FieldInfo s_positionInterpolation = AccessTools.Field(typeof(FVRInteractiveObject), "m_pos_interp_tick");
        private static readonly System.Reflection.FieldInfo s_rotationInterpolation = AccessTools.Field(typeof(FVRInteractiveObject), "m_rot_interp_tick");
        /// <summary>
        /// Set only by the transpiler when both patterns match exactly once; Applies returns false
        /// until then, so no hook does anything.
        /// </summary>
        private static bool s_targetHookReady;

        /// <summary>
        /// Gate for every hook: the object must be a firearm with a PoseOverride, the feature must
        /// be enabled, and the gun must be neither pivot locked nor resting on an active bipod.
        /// Then the AppliesTo setting narrows the gun types, and any unlisted setting value accepts
        /// all firearms.
        /// </summary>
        internal static bool Applies(FVRPhysicalObject o)
        {
            FVRFireArm firearm = o as FVRFireArm;
            if (firearm == null || !s_targetHookReady || !Plugin.Enabled.Value || firearm.PoseOverride == null) return false;
            if (firearm.IsPivotLocked || firearm.Bipod != null && firearm.Bipod.IsBipodActive) return false;
            switch (Plugin.AppliesTo.Value)
            {
                case Plugin.Guns.BoltActions: return firearm is BoltActionRifle;
                case Plugin.Guns.BoltAndLeverActions: return firearm is BoltActionRifle || firearm is LeverActionFirearm;
                case Plugin.Guns.AllLongGuns: return !(firearm is Handgun);
                default: return true;
            }
        }

        /// <summary>
        /// A grip counts only if it exists, is enabled, and is neither a TubeFedShotgunHandle nor a
        /// ClosedBoltForeHandle.
        /// </summary>
        private static bool FixedGrip(FVRAlternateGrip alt)
        {
            return alt != null && !(alt is TubeFedShotgunHandle) && !(alt is ClosedBoltForeHandle) && alt.FunctionalityEnabled;
        }

        /// <summary>
        /// True when the alternate grip is held by a hand other than the main hand, and that hand's
        /// current interactable is the grip itself, not something it has moved on to.
        /// </summary>
        private static bool HasHandguard(FVRPhysicalObject o)
        {
            FVRAlternateGrip alt = o.AltGrip;
            return FixedGrip(alt) && alt.IsHeld && alt.m_hand != null && alt.m_hand != o.m_hand &&
                   alt.m_hand.CurrentInteractable == alt;
        }

        /// <summary>
        /// Decides whether incoming would catch the main grip while another hand holds the front.
        /// In the alt-held case, the grip comes from the private savedGrip field, and the hand
        /// holding the object must differ from incoming.
        /// </summary>
        private static bool CatchingFromHandguard(FVRPhysicalObject o, FVRViveHand incoming)
        {
            if (incoming == null) return false;
            if (!o.IsAltHeld) return HasHandguard(o) && o.AltGrip.m_hand != incoming;

            FVRAlternateGrip handguard = s_savedGrip == null ? null : s_savedGrip.GetValue(o) as FVRAlternateGrip;
            return FixedGrip(handguard) && o.IsHeld && o.m_hand != null && o.m_hand != incoming &&
                   o.m_hand.CurrentInteractable == o;
        }

        /// <summary>
        /// Returns the record to fill this physics update, or null when no catch by the other hand
        /// is possible. The record is created on first use.
        /// </summary>
        private static MotionTarget Observe(FVRPhysicalObject o)
        {
            if (!Applies(o) || !o.IsAltHeld || !o.IsHeld || o.m_hand == null || !CatchingFromHandguard(o, o.m_hand.OtherHand)) return null;
            MotionTarget data;
            if (!s_previous.TryGetValue(o, out data))
            {
                data = new MotionTarget();
                s_previous.Add(o, data);
            }
            return data;
        }

        [HarmonyPatch(typeof(FVRPhysicalObject), "FU")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> FinalTargets(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int positionLocal = -1;
            int rotationLocal = -1;
            int positionCount = 0;
            int rotationCount = 0;

            // Only the final handling target is rewritten.
            for (int i = 3; i < code.Count; i++)
            {
                System.Reflection.FieldInfo field = code[i].operand as System.Reflection.FieldInfo;
                // Position pattern: ldloc target, ldarg.0, ldfld AttachedPositionMultiplier. The
                // index of the ldloc is kept.
                if (code[i].opcode == OpCodes.Ldfld && field != null && field.Name == "AttachedPositionMultiplier" &&
                    code[i - 1].opcode == OpCodes.Ldarg_0 && code[i - 2].IsLdloc())
                {
                    positionLocal = i - 2;
                    positionCount++;
                }
                System.Reflection.MethodInfo method = code[i].operand as System.Reflection.MethodInfo;
                // Rotation pattern: ldloca of the rotation local, three instructions before a
                // Quaternion.ToAngleAxis call. Its other two arguments are loaded in between.
                if ((code[i].opcode == OpCodes.Call || code[i].opcode == OpCodes.Callvirt) && method != null &&
                    method.Name == "ToAngleAxis" && method.DeclaringType == typeof(Quaternion) &&
                    (code[i - 3].opcode == OpCodes.Ldloca || code[i - 3].opcode == OpCodes.Ldloca_S) &&
                    code[i - 3].operand is LocalBuilder)
                {
                    rotationLocal = i - 3;
                    rotationCount++;
                }
            }

            // Each pattern must match exactly once; otherwise the hooks stay off.
            s_targetHookReady = positionCount == 1 && rotationCount == 1;
            if (!s_targetHookReady)
            {
                Plugin.Log.LogError("Seamless capture disabled: unexpected final motion targets " + positionCount + "/" + rotationCount);
                return code;
            }

            List<CodeInstruction> patched = new List<CodeInstruction>();
            System.Reflection.MethodInfo adjustPosition = AccessTools.Method(typeof(Grip), "AdjustPosition");
            System.Reflection.MethodInfo adjustRotation = AccessTools.Method(typeof(Grip), "AdjustRotation");
            for (int i = 0; i < code.Count; i++)
            {
                // Before the ldloca, inserts ldloc q, ldarg.0, call AdjustRotation, stloc q, so
                // ToAngleAxis reads the adjusted rotation. Labels move to the first new
                // instruction, so jumps to this point also run the adjustment.
                if (i == rotationLocal)
                {
                    CodeInstruction read = new CodeInstruction(OpCodes.Ldloc, code[i].operand);
                    read.labels.AddRange(code[i].labels);
                    code[i].labels.Clear(); patched.Add(read);
                    patched.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    patched.Add(new CodeInstruction(OpCodes.Call, adjustRotation));
                    patched.Add(new CodeInstruction(OpCodes.Stloc, code[i].operand));
                }
                patched.Add(code[i]);
                // The target vector is already on the stack after this ldloc; pushing this and
                // calling AdjustPosition replaces it before the multiplier is read.
                if (i == positionLocal)
                {
                    patched.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    patched.Add(new CodeInstruction(OpCodes.Call, adjustPosition));
                }
            }
            if (Plugin.DebugLog != null && Plugin.DebugLog.Value) Plugin.Log.LogInfo("Seamless Grip: final motion target hooks ready; virtual stock branches unchanged.");
            return patched;
        }

        [HarmonyPatch(typeof(FVRPhysicalObject), "BeginInteraction")]
        [HarmonyPrefix]
        private static void BeginPre(FVRPhysicalObject __instance, FVRViveHand hand, out State __state)
        {
            __state = null;
            if (!Applies(__instance) || __instance.m_isSpawnLock || __instance.QuickbeltSlot != null) return;
            if (!CatchingFromHandguard(__instance, hand)) return;
            int aimState = AimState.Read(__instance as FVRFireArm);
            if (aimState == 0) return;
            MotionTarget data;
            // The recorded target is used only if both parts exist and are recent: max(0.1, 2 ×
            // fixedDeltaTime), so at fixedDeltaTime 0.0111 the window is 0.1 s. Otherwise
            // CatchPosition and CatchRotation are just the current pose.
            bool haveData = s_previous.TryGetValue(__instance, out data) && data.HasPosition && data.HasRotation &&
                            Time.fixedTime - data.At <= Mathf.Max(.1f, Time.fixedDeltaTime * 2);
            // The hand that keeps holding the front: the object's own hand when it is alt-held,
            // otherwise the alternate grip's hand.
            FVRViveHand support = __instance.IsAltHeld ? __instance.m_hand : __instance.AltGrip.m_hand;
            __state = new State { Since = Time.time, Holding = aimState == 1,
                CatchPosition = __instance.transform.position + (haveData ? data.Translation : Vector3.zero),
                CatchRotation = (haveData ? data.Rotation : Quaternion.identity) * __instance.transform.rotation,
                Support = support,
                FilterSupportPosition = __instance.UseFilteredHandTransform || __instance.UseFilteredHandPosition,
                FilterSupportRotation = __instance.UseFilteredHandTransform || __instance.UseFilteredHandRotation,
                SupportPosition = __instance.m_handPos, SupportRotation = __instance.m_handRot };
        }

        [HarmonyPatch(typeof(FVRPhysicalObject), "BeginInteraction")]
        [HarmonyPostfix]
        private static void BeginPost(FVRPhysicalObject __instance, FVRViveHand hand, State __state)
        {
            // Clears any earlier state and recorded targets first, so data from before this grab
            // can't carry over.
            Drop(__instance);
            s_previous.Remove(__instance);
            // Proceeds only if the grab ended with this hand on the main grip and the handguard
            // still held by another hand.
            if (__state == null || hand == null || __instance.IsAltHeld || __instance.m_hand != hand || !HasHandguard(__instance)) return;
            // Skip the interpolation that normally follows a catch.
            if (s_positionInterpolation != null) s_positionInterpolation.SetValue(__instance, 1f);
            if (s_rotationInterpolation != null) s_rotationInterpolation.SetValue(__instance, 1f);
            s_active[__instance] = __state;
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Seamless Grip: " + __instance.name + " main grip caught " +
                (__state.Holding
                    ? "while aiming (held until you stop aiming)"
                    : "(no aim data: eases back as you move)") +
                "; preserving pre-catch motion target on next physics update.");
        }

        [HarmonyPatch(typeof(FVRPhysicalObject), "EndInteraction")]
        [HarmonyPostfix]
        private static void EndPost(FVRPhysicalObject __instance) { Drop(__instance); s_previous.Remove(__instance); }

        [HarmonyPatch(typeof(FVRInteractiveObject), "OnDestroy")]
        [HarmonyPrefix]
        private static void DestroyPre(FVRInteractiveObject __instance)
        {
            FVRPhysicalObject o = __instance as FVRPhysicalObject;
            if (o == null) return;
            Drop(o); s_previous.Remove(o);
        }

        private static void Drop(FVRPhysicalObject o)
        {
            State data;
            if (!s_active.TryGetValue(o, out data)) return;
            if (data.Visual != null) Object.Destroy(data.Visual.gameObject);
            s_active.Remove(o);
        }

        /// <summary>
        /// Returns the state only while its conditions still hold: main grip held, handguard held
        /// by the other hand, and Applies true. Otherwise it drops the state, so any check can end
        /// the effect.
        /// </summary>
        private static State Active(FVRPhysicalObject o)
        {
            State data;
            if (!s_active.TryGetValue(o, out data)) return null;
            if (o == null || !Applies(o) || !HasHandguard(o) || !o.IsHeld || o.IsAltHeld || o.m_hand == null)
            {
                Drop(o);
                return null;
            }
            return data;
        }

        /// <summary>
        /// While active, the grab point stays at the PoseOverride instead of a point derived from
        /// the new hand.
        /// </summary>
        [HarmonyPatch(typeof(FVRPhysicalObject), "GetGrabPos")]
        [HarmonyPostfix]
        private static void GrabPos(FVRPhysicalObject __instance, ref Vector3 __result)
        {
            State data = Active(__instance);
            if (data != null) __result = __instance.PoseOverride.position;
        }

        [HarmonyPatch(typeof(FVRPhysicalObject), "GetGrabRot")]
        [HarmonyPostfix]
        private static void GrabRot(FVRPhysicalObject __instance, ref Quaternion __result)
        {
            State data = Active(__instance);
            if (data != null) __result = __instance.PoseOverride.rotation;
        }

        /// <summary>
        /// First records the raw target for a possible catch. On the first call after a catch, it
        /// sets Offset so the result equals the catch position moved by the support hand's travel
        /// since the snapshot. Example: catch 2 cm ahead (0,0,0.02), support moved (0.01,0,0), new
        /// target (0,-0.05,0); the world offset becomes (-0.01,-0.05,-0.02) and the return is
        /// (0.01,0,0.02).
        /// </summary>
        private static Vector3 AdjustPosition(Vector3 target, FVRPhysicalObject o)
        {
            MotionTarget data = Observe(o);
            if (data != null) { data.Translation = target; data.HasPosition = true; data.At = Time.fixedTime; }
            State state = Active(o);
            if (state == null) return target;
            Quaternion currentRotation = o.transform.rotation;
            if (!state.PositionCaptured)
            {
                Vector3 support = state.FilterSupportPosition ? state.Support.Input.OneEuroPosition : state.Support.Input.Pos;
                Vector3 hand = state.CatchPosition - o.transform.position + support - state.SupportPosition;
                state.Offset = Quaternion.Inverse(currentRotation) * (target - hand);
                state.PositionCaptured = true;
                if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Seamless Grip: " + o.name + " retained " + (state.Offset.magnitude * 100f).ToString("0.0") + " cm; pre-catch servo error preserved including stock.");
            }
            state.RawTranslation = target;
            // Offset is stored in local space, so it is turned back to world space with the
            // current rotation each time.
            return target - currentRotation * state.Offset;
        }

        /// <summary>
        /// On the first call after a catch, it sets Turn so the result equals the pre-catch
        /// rotation target carried by the support hand's rotation since the snapshot. Later calls
        /// remove the world-frame form of Turn from the target.
        /// </summary>
        private static Quaternion AdjustRotation(Quaternion target, FVRPhysicalObject o)
        {
            MotionTarget data = Observe(o);
            if (data != null) { data.Rotation = target; data.HasRotation = true; data.At = Time.fixedTime; }
            State state = Active(o);
            if (state == null) return target;
            Quaternion currentRotation = o.transform.rotation;
            if (!state.RotationCaptured)
            {
                Quaternion support = (state.FilterSupportRotation ? state.Support.Input.OneEuroRotation : state.Support.Input.Rot) *
                    Quaternion.Inverse(state.SupportRotation) * state.CatchRotation * Quaternion.Inverse(currentRotation);
                // Turn is the local-frame form of inverse(support) × target. The return below then
                // expands to target × inverse(target) × support = support on this first call.
                state.Turn = Quaternion.Inverse(currentRotation) * Quaternion.Inverse(support) * target * currentRotation;
                state.RotationCaptured = true;
            }
            state.RawRotation = target;
            return target * currentRotation * Quaternion.Inverse(state.Turn) * Quaternion.Inverse(currentRotation);
        }

        /// <summary>
        /// Converts a rotation to axis × signed degrees in (-180, 180]. For example, 350° about an
        /// axis becomes that axis × -10. Tiny angles and a NaN axis give zero.
        /// </summary>
        internal static Vector3 RotationVector(Quaternion rotation)
        {
            float angle;
            Vector3 axis;
            rotation.ToAngleAxis(out angle, out axis);
            if (angle > 180f) angle -= 360f;
            return Mathf.Abs(angle) < .001f || float.IsNaN(axis.x) ? Vector3.zero : axis * angle;
        }

        [HarmonyPatch(typeof(FVRPhysicalObject), "FVRUpdate")]
        [HarmonyPostfix]
        private static void Ease(FVRPhysicalObject __instance)
        {
            State data = Active(__instance);
            if (data == null) return;
            if (Plugin.DebugVisuals.Value && data.Visual == null)
            {
                data.Visual = new GameObject("SeamlessGripDebug").AddComponent<GripDebug>();
                data.Visual.Setup(__instance, data);
            }
            else if (!Plugin.DebugVisuals.Value && data.Visual != null)
            {
                Object.Destroy(data.Visual.gameObject);
            }
            // Nothing can be eased until both physics hooks have captured values.
            if (!data.PositionCaptured || !data.RotationCaptured) return;
            data.CorrectionStep = Vector3.zero;
            data.CorrectionTurn = Vector3.zero;

            // Re-read every update: aiming again holds the kept pose, and
            // stopping lets it ease back.
            bool hold = AimState.Read(__instance as FVRFireArm) == 1;
            if (hold != data.Holding)
            {
                data.Holding = hold;
                if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Seamless Grip: " + __instance.name + (hold
                    ? " aiming again: kept pose held ("
                    : " stopped aiming: kept pose now eases back as you move (") +
                    (data.Offset.magnitude * 100f).ToString("0.0") + " cm, " + Quaternion.Angle(Quaternion.identity, data.Turn).ToString("0.0") + " deg).");
            }
            if (hold) return;

            Quaternion r = __instance.transform.rotation;
            HandInput input = __instance.m_hand.Input;
            float dt = Time.deltaTime;

            Vector3 direction = r * data.Offset;
            Vector3 velocity = input.VelLinearWorld;
            float speed = velocity.magnitude;
            // Only the part of the hand's velocity that points against the kept offset shrinks it,
            // capped at the remaining amount so it never overshoots. Example: offset 3 cm along
            // +z, hand at 0.5 m/s toward -z, Share 0.5, dt 0.011: step = min(0.03, 0.00275),
            // leaving 2.725 cm.
            if (speed > Plugin.MinSpeed.Value && direction.sqrMagnitude > 1e-8f)
            {
                Vector3 unit = velocity / speed;
                float towards = Vector3.Dot(-direction, unit);
                if (towards > 0)
                {
                    Vector3 step = unit * Mathf.Min(towards, Mathf.Clamp01(Plugin.Share.Value) * speed * dt);
                    data.Offset += Quaternion.Inverse(r) * step;
                    data.CorrectionStep = -step;
                }
            }

            // Angular speed is the main hand's own spin plus the spin implied by the two hands
            // moving relative to each other, cross(arm, relative velocity) / |arm|². The second
            // term is used only when the palms are more than 0.15 m apart.
            Vector3 turn = input.VelAngularWorld;
            FVRViveHand other = __instance.AltGrip.m_hand;
            Vector3 arm = other.PalmTransform.position - __instance.m_hand.PalmTransform.position;
            if (arm.sqrMagnitude > .0225f) turn += Vector3.Cross(arm, other.Input.VelLinearWorld - velocity) / arm.sqrMagnitude;
            float turnSpeed = turn.magnitude;
            Quaternion keptTurn = r * data.Turn * Quaternion.Inverse(r);
            Vector3 keptVector = RotationVector(keptTurn);
            // The angular threshold is ten times MinSpeed. The step is in degrees: TurnShare ×
            // rad/s × Rad2Deg × dt, capped by how much of the kept turn lies along the spin axis.
            if (turnSpeed > Plugin.MinSpeed.Value * 10 && keptVector.sqrMagnitude > .0001f)
            {
                Vector3 unit = turn / turnSpeed;
                float towards = Vector3.Dot(-keptVector, unit);
                if (towards > 0)
                {
                    float step = Mathf.Min(towards, Mathf.Clamp01(Plugin.TurnShare.Value) * turnSpeed * Mathf.Rad2Deg * dt);
                    Quaternion rawTurned = Quaternion.AngleAxis(step, unit) * keptTurn;
                    // A step is accepted only if it does not make the kept angle larger.
                    if (Quaternion.Angle(Quaternion.identity, rawTurned) <= keptVector.magnitude)
                    {
                        data.Turn = Quaternion.Inverse(r) * rawTurned * r;
                        data.CorrectionTurn = -unit * step;
                    }
                }
            }

            // Below 0.5 mm of offset and 0.2° of turn, the state is dropped and FU's targets pass
            // through unchanged.
            if (data.Offset.sqrMagnitude < 2.5e-7f && Quaternion.Angle(Quaternion.identity, data.Turn) < .2f)
            {
                if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Seamless Grip: " + __instance.name + " aligned after " + (Time.time - data.Since).ToString("0.0") + " s; vanilla grip resumed.");
                Drop(__instance);
            }
        }
    }
}
