// Stand-in for the engine's frame loop. Not a Unity API: the host (the example, a test) calls
// Step where the engine would run a frame.
using System;
using System.Reflection;

namespace UnityEngine
{
    public static class FrameLoop
    {
        // One step is one physics step and one frame, in Unity's order.
        private static readonly string[] s_messages = { "FixedUpdate", "Update", "LateUpdate" };

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.fixedDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.fixedTime += deltaTime;
            foreach (string message in s_messages)
            {
                foreach (Component component in Component.s_live.ToArray())
                {
                    // A behaviour destroyed earlier in this step is skipped.
                    if (component is MonoBehaviour && component != null && component.gameObject.activeSelf)
                    {
                        Send(component, message);
                    }
                }
            }
        }

        // Calls the message method by name, private ones and base classes' included, as Unity
        // does; the most derived declaration wins.
        internal static void Send(Component component, string message)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }
}
