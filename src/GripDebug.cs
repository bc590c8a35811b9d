/*
 * Draws a per-frame debug overlay of a held gun's grip in world space, rebuilt in each LateUpdate
 * from the gun's pose, the hand input and the shared Grip.State. Setup must run first, since it
 * records the starting pose and makes the one material every line uses. Each frame, LateUpdate
 * resets two pool cursors, asks Arrow, Arc, Axes and Label for as many primitives as it needs, and
 * then hides every pooled line and label it did not reuse. Lines and text are pooled children of
 * this object, so a steady frame allocates nothing.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace SeamlessGrip
{
    /// <summary>
    /// A first-person visualization of the grip for feel on a headset: grip, hand and
    /// retained-target frames as axis triads above the gun, and this frame's hand motion
    /// (cyan), gun motion (white) and correction (magenta), magnified, as arrows for
    /// movement and arcs for turning. World-space geometry, camera-facing letters.
    /// Destroys itself when the grip is gone or the option is off.
    /// </summary>
    internal sealed class GripDebug : MonoBehaviour
    {
        private FVRPhysicalObject m_gun;
        /// <summary>
        /// Shared with the grip logic and read every frame for Offset, Turn, RawRotation and the
        /// correction step and turn; this class never writes to it.
        /// </summary>
        private Grip.State m_state;
        private Material m_material;
        /// <summary>
        /// The gun's pose from the previous LateUpdate (or from Setup), differenced each frame to
        /// show the gun's actual motion.
        /// </summary>
        private Vector3 m_previousPosition;
        private Quaternion m_previousRotation;
        /// <summary>
        /// Pools that only grow: the largest number of lines or labels drawn in any one frame is
        /// the number kept alive.
        /// </summary>
        private readonly List<LineRenderer> m_lines = new List<LineRenderer>();
        private readonly List<TextMesh> m_labels = new List<TextMesh>();
        /// <summary>
        /// Cursors into the pools, reset to zero at the start of each frame, counting the items
        /// handed out so far.
        /// </summary>
        private int m_line;
        private int m_label;

        // World motion is small; debug vectors are magnified so movement and turning
        // can be compared at a glance.
        private const float Gain = 8f;

        /// <summary>
        /// Must be called right after AddComponent. If neither shader exists, the object destroys
        /// itself and m_material stays null, so LateUpdate draws nothing until the destroy takes
        /// effect.
        /// </summary>
        internal void Setup(FVRPhysicalObject gun, Grip.State state)
        {
            m_gun = gun;
            m_state = state;
            m_previousPosition = gun.transform.position;
            m_previousRotation = gun.transform.rotation;
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }
            if (shader == null)
            {
                Plugin.Log.LogWarning("Seamless Grip: motion visualization shader unavailable.");
                Object.Destroy(gameObject);
                return;
            }
            m_material = new Material(shader);
        }

        /// <summary>
        /// Hands out the next pooled LineRenderer, or creates one as a child of this object when
        /// the pool is used up. Colour and point count are reset on every call, because a reused
        /// line still holds whatever the last frame left in it.
        /// </summary>
        private LineRenderer Line(Color color, int count)
        {
            LineRenderer line;
            if (m_line < m_lines.Count)
            {
                line = m_lines[m_line];
            }
            else
            {
                GameObject go = new GameObject("MotionLine");
                go.transform.SetParent(transform, false);
                line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = m_material;
                line.useWorldSpace = true;
                line.startWidth = 0.0015f;
                line.endWidth = 0.0015f;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                m_lines.Add(line);
            }
            m_line++;
            line.enabled = true;
            line.startColor = color;
            line.endColor = color;
            line.positionCount = count;
            return line;
        }

        private void Segment(Vector3 a, Vector3 b, Color color)
        {
            LineRenderer line = Line(color, 2);
            line.SetPosition(0, a);
            line.SetPosition(1, b);
        }

        /// <summary>
        /// Draws a shaft plus two head strokes. Vectors shorter than 1e-4 are skipped, and length
        /// is capped at 0.20 m. With a gain of 8, any movement over 2.5 cm in one frame is drawn at
        /// the same length.
        /// </summary>
        private void Arrow(Vector3 origin, Vector3 vector, Color color)
        {
            if (vector.sqrMagnitude < 1e-8f)
            {
                return;
            }
            vector = Vector3.ClampMagnitude(vector, 0.20f);
            Vector3 tip = origin + vector;
            Vector3 direction = vector.normalized;
            // The head strokes need a direction perpendicular to the shaft. Crossing with up fails
            // when the shaft is nearly vertical, so right is used instead.
            Vector3 side = Vector3.Cross(direction, Vector3.up);
            if (side.sqrMagnitude < 0.01f)
            {
                side = Vector3.Cross(direction, Vector3.right);
            }
            side.Normalize();
            // The head is a quarter of the shaft length, up to 12 mm. A 2 cm arrow gets min(0.012,
            // 0.005) = 5 mm strokes.
            float head = Mathf.Min(0.012f, vector.magnitude * 0.25f);
            Segment(origin, tip, color);
            Segment(tip, tip - direction * head + side * head * 0.5f, color);
            Segment(tip, tip - direction * head - side * head * 0.5f, color);
        }

        /// <summary>
        /// Red, green and blue arrows 4.5 cm long show the rotation's local X, Y and Z, with the
        /// name 5.5 cm above the origin.
        /// </summary>
        private void Axes(Vector3 origin, Quaternion rotation, string name)
        {
            Arrow(origin, rotation * Vector3.right * 0.045f, Color.red);
            Arrow(origin, rotation * Vector3.up * 0.045f, Color.green);
            Arrow(origin, rotation * Vector3.forward * 0.045f, Color.blue);
            Label(origin + Vector3.up * 0.055f, name, Color.white);
        }

        /// <summary>
        /// Reads degrees as a rotation vector: its direction is the axis and its length is the
        /// angle in degrees. The arc sweeps that angle times Gain, capped at 160 degrees, at the
        /// given radius. An arrowhead at the end shows the sense of the turn, and a short stub
        /// marks the axis.
        /// </summary>
        private void Arc(Vector3 center, Vector3 degrees, Color color, float radius)
        {
            // For example, 5 degrees of turn becomes a 40 degree arc, while 25 degrees would be
            // 200 and is capped at 160. Anything under 0.0025 degrees draws nothing.
            float angle = Mathf.Min(160f, degrees.magnitude * Gain);
            if (angle < 0.02f)
            {
                return;
            }
            Vector3 axis = degrees.normalized;
            Vector3 side = Vector3.Cross(axis, Vector3.up);
            if (side.sqrMagnitude < 0.01f)
            {
                side = Vector3.Cross(axis, Vector3.right);
            }
            side = side.normalized * radius;
            LineRenderer line = Line(color, 17);
            // Seventeen points, matching the count requested above, split the sweep into 16 equal
            // steps.
            for (int i = 0; i <= 16; i++)
            {
                line.SetPosition(i, center + Quaternion.AngleAxis(angle * i / 16f, axis) * side);
            }
            Vector3 tip = Quaternion.AngleAxis(angle, axis) * side;
            // The cross product of axis and radius is tangent to the circle, so the 9 mm arrow
            // points the way the arc turns.
            Arrow(center + tip, Vector3.Cross(axis, tip).normalized * 0.009f, color);
            Segment(center, center + axis * radius * 0.5f, color);
        }

        /// <summary>
        /// Pooled like Line. Each label is turned so its forward points from the player's head to
        /// the label, keeping text readable from wherever the player stands. With no player body,
        /// the label keeps its last rotation.
        /// </summary>
        private void Label(Vector3 position, string text, Color color)
        {
            TextMesh mesh;
            if (m_label < m_labels.Count)
            {
                mesh = m_labels[m_label];
            }
            else
            {
                GameObject go = new GameObject("MotionLabel");
                go.transform.SetParent(transform, false);
                mesh = go.AddComponent<TextMesh>();
                mesh.fontSize = 32;
                mesh.characterSize = 0.0015f;
                mesh.anchor = TextAnchor.MiddleCenter;
                mesh.alignment = TextAlignment.Center;
                m_labels.Add(mesh);
            }
            m_label++;
            mesh.gameObject.SetActive(true);
            mesh.text = text;
            mesh.color = color;
            mesh.transform.position = position;
            if (GM.CurrentPlayerBody != null && GM.CurrentPlayerBody.Head != null)
            {
                mesh.transform.rotation = Quaternion.LookRotation(
                    position - GM.CurrentPlayerBody.Head.position, Vector3.up);
            }
        }

        /// <summary>
        /// Runs after the frame's movement so it can read the gun's final pose for this frame.
        /// </summary>
        private void LateUpdate()
        {
            // Removes the overlay on its own once the gun is gone, the hand lets go, or the option
            // is switched off.
            if (m_gun == null || m_gun.m_hand == null || !Plugin.DebugVisuals.Value)
            {
                Object.Destroy(gameObject);
                return;
            }

            if (m_material == null || m_gun.PoseOverride == null)
            {
                return;
            }

            m_line = 0;
            m_label = 0;
            Transform grip = m_gun.PoseOverride;
            // All frames are drawn 24 cm above the real grip so they don't hide inside the gun,
            // and a grey segment links them back to the grip.
            Vector3 up = Vector3.up * 0.24f;
            Vector3 center = grip.position + up;
            Quaternion current = m_gun.transform.rotation;
            // The gun's world displacement and rotation since the last frame. The stored pose is
            // updated straight away, so the next frame measures only its own motion.
            Vector3 movement = m_gun.transform.position - m_previousPosition;
            Vector3 turn = Grip.RotationVector(current * Quaternion.Inverse(m_previousRotation));
            m_previousPosition = m_gun.transform.position;
            m_previousRotation = current;

            Axes(center, grip.rotation, "GRIP");
            Axes(m_gun.m_handPos + up, m_gun.m_handRot, "HAND");
            // The turn current * Inverse(Turn) * Inverse(current) is the inverse of the retained
            // Turn taken from the gun's local frame into world space. It is then combined with
            // RawRotation to place the target axes.
            Quaternion retainedRotation = m_state.RawRotation * current *
                Quaternion.Inverse(m_state.Turn) * Quaternion.Inverse(current);
            Axes(center + current * m_state.Offset, retainedRotation * grip.rotation, "RETAINED TARGET");
            Segment(grip.position, center, new Color(0.6f, 0.6f, 0.6f));

            Vector3 moveCenter = center + Vector3.up * 0.13f;
            // Hand velocity times the frame time estimates how far the hand moved this frame, so
            // it can be compared directly with the gun's measured displacement.
            Arrow(moveCenter, m_gun.m_hand.Input.VelLinearWorld * Time.deltaTime * Gain, Color.cyan);
            Arrow(moveCenter, movement * Gain, Color.white);
            Arrow(moveCenter, m_state.CorrectionStep * Gain, Color.magenta);
            Label(moveCenter + Vector3.up * 0.04f, "MOVE x8: hand / gun / correction", Color.white);

            Vector3 turnCenter = moveCenter + Vector3.up * 0.13f;
            // Angular velocity is in radians per second, so it is converted to degrees to match
            // what Arc expects.
            Arc(turnCenter, m_gun.m_hand.Input.VelAngularWorld * Time.deltaTime * Mathf.Rad2Deg, Color.cyan, 0.05f);
            Arc(turnCenter, turn, Color.white, 0.06f);
            Arc(turnCenter, m_state.CorrectionTurn, Color.magenta, 0.07f);
            Label(turnCenter + Vector3.up * 0.09f, "TURN x8: cyan hand | white gun | magenta correction", Color.white);
            Label(turnCenter + Vector3.up * 0.12f,
                "Retained " + (m_state.Offset.magnitude * 100f).ToString("0.0") + " cm / " +
                Quaternion.Angle(Quaternion.identity, m_state.Turn).ToString("0.0") + " deg", Color.white);
            // Pooled items past this frame's cursor are hidden rather than destroyed, so they can
            // be reused when the drawing grows again.
            for (int i = m_line; i < m_lines.Count; i++)
            {
                m_lines[i].enabled = false;
            }
            for (int i = m_label; i < m_labels.Count; i++)
            {
                m_labels[i].gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The material was created with new Material, so it belongs to this component and must be
        /// destroyed here or it would leak.
        /// </summary>
        private void OnDestroy()
        {
            if (m_material != null)
            {
                Object.Destroy(m_material);
            }
        }
    }
}
