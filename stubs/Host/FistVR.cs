// Stand-in for the game's grabbing code (namespace FistVR): the classes and members the
// plug-in uses, with the game's part of grabbing in its plainest working form. Hands are a
// device: the host (the example, a test) sets their pose.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FistVR
{
    public static class GM
    {
        public static FVRPlayerBody CurrentPlayerBody;
    }

    public class FVRPlayerBody
    {
        public Transform Head;
    }

    public class HandInput
    {
        public Vector3 Pos;
        public Quaternion Rot = Quaternion.identity;
        public Vector3 VelLinearWorld;
        // Radians a second, as the axis times the rate.
        public Vector3 VelAngularWorld;
        public Vector3 OneEuroPosition;
        public Quaternion OneEuroRotation = Quaternion.identity;
    }

    public class FVRViveHand : MonoBehaviour
    {
        public HandInput Input = new HandInput();
        public FVRViveHand OtherHand;
        public FVRInteractiveObject CurrentInteractable;
        private Vector3 m_lastPos;
        private Quaternion m_lastRot = Quaternion.identity;

        public Transform PalmTransform { get { return transform; } }

        // In the physics step, before any Update reads this step's velocities. The filtered pose
        // is the pose itself.
        private void FixedUpdate()
        {
            float angle;
            Vector3 axis;
            (Input.Rot * Quaternion.Inverse(m_lastRot)).ToAngleAxis(out angle, out axis);
            Input.VelLinearWorld = (Input.Pos - m_lastPos) / Time.fixedDeltaTime;
            Input.VelAngularWorld = axis * ((angle > 180f ? angle - 360f : angle) * Mathf.Deg2Rad / Time.fixedDeltaTime);
            m_lastPos = Input.Pos;
            m_lastRot = Input.Rot;
            Input.OneEuroPosition = Input.Pos;
            Input.OneEuroRotation = Input.Rot;
            transform.position = Input.Pos;
            transform.rotation = Input.Rot;
        }
    }

    public class FVRInteractiveObject : MonoBehaviour
    {
        public bool IsHeld;
        public FVRViveHand m_hand;
        // How far the grab's glide from where the grip was to the hand has run, 0..1.
        protected float m_pos_interp_tick = 1f;
        protected float m_rot_interp_tick = 1f;

        private void OnDestroy()
        {
        }
    }

    public class FVRFireArmBipod
    {
        public bool IsBipodActive;
    }

    public class FVRQuickBeltSlot
    {
    }

    // The patched methods that are small enough to inline are kept from it, so that a caller
    // never runs the unpatched copy.
    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public Transform PoseOverride;
        public FVRAlternateGrip AltGrip;
        // Held by the fore-grip alone: m_hand holds savedGrip, and AltGrip is empty.
        public bool IsAltHeld;
        public bool m_isSpawnLock;
        public FVRQuickBeltSlot QuickbeltSlot;
        public bool UseFilteredHandTransform;
        public bool UseFilteredHandPosition;
        public bool UseFilteredHandRotation;
        public Vector3 m_handPos;
        public Quaternion m_handRot = Quaternion.identity;
        public float AttachedPositionMultiplier = 30f;
        public float AttachedRotationMultiplier = 30f;
        internal FVRAlternateGrip savedGrip;
        private Vector3 m_grabPos;
        private Quaternion m_grabRot = Quaternion.identity;

        // The grip frame: the pose override, or the fore-grip while the gun is held by it.
        private Transform GripFrame { get { return IsAltHeld ? savedGrip.transform : PoseOverride; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 GetGrabPos() { return GripFrame.position; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Quaternion GetGrabRot() { return GripFrame.rotation; }

        // The main grip is taken. A hand that held the gun by its fore-grip moves onto that grip.
        public void BeginInteraction(FVRViveHand hand)
        {
            if (IsAltHeld)
            {
                AltGrip = savedGrip;
                AltGrip.IsHeld = true;
                AltGrip.m_hand = m_hand;
                m_hand.CurrentInteractable = AltGrip;
                IsAltHeld = false;
            }
            IsHeld = true;
            m_hand = hand;
            hand.CurrentInteractable = this;
            FVRUpdate();
            m_grabPos = GetGrabPos();
            m_grabRot = GetGrabRot();
            m_pos_interp_tick = 0f;
            m_rot_interp_tick = 0f;
        }

        // Letting go of the main grip while the fore-grip is held hands the gun to that hand.
        public void EndInteraction(FVRViveHand hand)
        {
            hand.CurrentInteractable = null;
            if (AltGrip != null && AltGrip.IsHeld)
            {
                savedGrip = AltGrip;
                m_hand = AltGrip.m_hand;
                m_hand.CurrentInteractable = this;
                AltGrip.IsHeld = false;
                AltGrip.m_hand = null;
                AltGrip = null;
                IsAltHeld = true;
                FVRUpdate();
                return;
            }
            IsHeld = false;
            IsAltHeld = false;
            m_hand = null;
        }

        // Also run whenever a hand takes hold, so the next physics step already servos to it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FVRUpdate()
        {
            if (!IsHeld || m_hand == null) return;
            m_handPos = UseFilteredHandTransform || UseFilteredHandPosition ? m_hand.Input.OneEuroPosition : m_hand.Input.Pos;
            m_handRot = UseFilteredHandTransform || UseFilteredHandRotation ? m_hand.Input.OneEuroRotation : m_hand.Input.Rot;
        }

        // The physics servo: each step the gun moves part of the way so that its grip frame
        // meets the hand's pose, gliding there from where the grab began while the ticks run.
        // The plug-in rewrites `error * AttachedPositionMultiplier` and `error.ToAngleAxis`, each
        // written exactly once.
        public void FU()
        {
            if (!IsHeld || m_hand == null) return;
            Transform grip = GripFrame;
            m_pos_interp_tick = Mathf.Min(1f, m_pos_interp_tick + Time.fixedDeltaTime / 0.2f);
            m_rot_interp_tick = Mathf.Min(1f, m_rot_interp_tick + Time.fixedDeltaTime / 0.2f);
            Vector3 error = m_grabPos + (m_handPos - m_grabPos) * m_pos_interp_tick - grip.position;
            transform.position = transform.position + error * AttachedPositionMultiplier * Time.fixedDeltaTime;

            Quaternion turnError = Quaternion.Slerp(m_grabRot, m_handRot, m_rot_interp_tick) * Quaternion.Inverse(grip.rotation);
            float angle;
            Vector3 axis;
            turnError.ToAngleAxis(out angle, out axis);
            // Turned about the grip, so that turning does not move it.
            Vector3 pivot = grip.position;
            Quaternion step = Quaternion.AngleAxis((angle > 180f ? angle - 360f : angle) * Mathf.Min(1f, AttachedRotationMultiplier * Time.fixedDeltaTime), axis);
            transform.rotation = step * transform.rotation;
            transform.position = pivot + step * (transform.position - pivot);
        }

        private void FixedUpdate()
        {
            FU();
        }

        private void Update()
        {
            FVRUpdate();
        }
    }

    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public FVRPhysicalObject PrimaryObject;
        public bool FunctionalityEnabled = true;

        // On a gun nobody holds, the hand holds the gun by this grip; else it holds the grip.
        public void BeginInteraction(FVRViveHand hand)
        {
            if (PrimaryObject.IsHeld)
            {
                IsHeld = true;
                m_hand = hand;
                PrimaryObject.AltGrip = this;
                hand.CurrentInteractable = this;
                return;
            }
            PrimaryObject.IsHeld = true;
            PrimaryObject.IsAltHeld = true;
            PrimaryObject.m_hand = hand;
            PrimaryObject.savedGrip = this;
            PrimaryObject.AltGrip = null;
            hand.CurrentInteractable = PrimaryObject;
            PrimaryObject.FVRUpdate();
        }

        // Releases the grip, or the whole gun where it is held by this grip alone.
        public void EndInteraction(FVRViveHand hand)
        {
            if (PrimaryObject.IsAltHeld && PrimaryObject.m_hand == hand)
            {
                PrimaryObject.EndInteraction(hand);
                return;
            }
            IsHeld = false;
            m_hand = null;
            PrimaryObject.AltGrip = null;
            hand.CurrentInteractable = null;
        }
    }

    public class TubeFedShotgunHandle : FVRAlternateGrip
    {
    }

    public class ClosedBoltForeHandle : FVRAlternateGrip
    {
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        public bool IsPivotLocked;
        public FVRFireArmBipod Bipod;
    }

    public class BoltActionRifle : FVRFireArm
    {
    }

    public class LeverActionFirearm : FVRFireArm
    {
    }

    public class Handgun : FVRFireArm
    {
    }
}
