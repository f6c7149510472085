// Stand-in for the Unity engine's player loop, clock, screen and input. A host (example/, tests/)
// steps the loop one frame at a time in place of the running game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        private static readonly List<KeyValuePair<Object, float>> PendingDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// One frame: advances the clock, calls Start once on new behaviours, then Update,
        /// LateUpdate and OnGUI on every live, enabled MonoBehaviour, and last runs the destroys
        /// that are due.
        /// </summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.unscaledDeltaTime = Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;

            foreach (MonoBehaviour b in Behaviours().Where(b => !b.Started))
            {
                b.Started = true;
                Send(b, "Start");
            }
            foreach (MonoBehaviour b in Behaviours()) Send(b, "Update");
            foreach (MonoBehaviour b in Behaviours()) Send(b, "LateUpdate");
            GUI.BeginFrame();
            foreach (MonoBehaviour b in Behaviours()) Send(b, "OnGUI");
            Input.EndFrame();

            var due = PendingDestroys.Where(p => p.Value <= Time.unscaledTime).ToList();
            PendingDestroys.RemoveAll(due.Contains);
            foreach (var pair in due) DestroyNow(pair.Key);
        }

        /// <summary>Steps whole frames until the given time has passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += deltaTime) Step(deltaTime);
        }

        private static List<MonoBehaviour> Behaviours() =>
            Object.Live.OfType<MonoBehaviour>().Where(b => !b.Destroyed && b.enabled).ToList();

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (!ReferenceEquals(obj, null))
                PendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.unscaledTime + Math.Max(0f, delay)));
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go.Components.ToList()) RemoveComponent(c);
            }
            // As in the engine, a Transform goes only with its game object.
            else if (obj is Component component)
            {
                if (!(component is Transform)) RemoveComponent(component);
                return;
            }
            obj.Destroyed = true;
            Object.Live.Remove(obj);
        }

        private static void RemoveComponent(Component component)
        {
            component.gameObject.Components.Remove(component);
            if (component is MonoBehaviour behaviour) Send(behaviour, "OnDestroy");
            if (component is Transform transform) transform.SetParent(null, false);
            component.Destroyed = true;
            Object.Live.Remove(component);
        }

        /// <summary>Calls a message method the way the engine finds it: by name, at any visibility.</summary>
        internal static void Send(MonoBehaviour target, string message)
        {
            var key = (target.GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = key.Item1; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // As in the engine, an exception in one message is logged and the frame goes on.
                Console.Error.WriteLine($"{target.GetType().Name}.{message}: {e.InnerException}");
            }
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        private static readonly HashSet<int> Pressed = new HashSet<int>();

        public static bool GetMouseButtonDown(int button) => Pressed.Contains(button);

        /// <summary>For a host: the button reads as pressed down during the next frame.</summary>
        public static void PressMouseButton(int button) => Pressed.Add(button);

        internal static void EndFrame() => Pressed.Clear();
    }
}
