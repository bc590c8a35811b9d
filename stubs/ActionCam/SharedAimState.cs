// Stand-in for the ActionCam mod's shared aim state. The mod tracks aiming with a camera of
// its own; this answers from the scene: whether the player's head sits behind the gun on its
// sight line.
using FistVR;
using UnityEngine;

namespace ActionCam
{
    public static class SharedAimState
    {
        // How far off the line through the gun along its forward axis the head may sit.
        private const float Tolerance = 0.05f;

        // 1 aimed, 0 not, -1 no aim data (no player head).
        public static int GetState(FVRFireArm firearm)
        {
            if (GM.CurrentPlayerBody == null || GM.CurrentPlayerBody.Head == null) return -1;
            Vector3 forward = firearm.transform.rotation * Vector3.forward;
            Vector3 toHead = GM.CurrentPlayerBody.Head.position - firearm.transform.position;
            float along = Vector3.Dot(toHead, forward);
            return along < 0f && (toHead - forward * along).sqrMagnitude < Tolerance * Tolerance ? 1 : 0;
        }
    }
}
