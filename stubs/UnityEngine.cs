// Stand-in for the UnityEngine engine: only the objects, components, messages and values that the plug-in,
// the game stand-in and the host use. Messages are sent at once, not at the end of a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// This stub removes components and sends OnDestroy at once, while Unity destroys objects
        /// only after the current frame's updates.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
                foreach (Component component in gameObject.components.ToArray()) Destroy(component);
            else if (obj is Component component && component.gameObject.components.Remove(component))
                GameObject.Send(component, "OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// This stub skips a method that no component has without a word, while Unity's default
        /// SendMessage logs an error when there is no receiver.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in components.ToArray()) Send(component, methodName);
        }

        // Calls the named method on the component, private ones and those declared on a base class included.
        internal static void Send(Component component, string methodName)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(component, null);
                return;
            }
        }
    }

    /// <summary>
    /// Unity's unscaledDeltaTime is read-only and set by the engine, but this stub gives it a
    /// setter.
    /// </summary>
    public static class Time
    {
        // Set by the host before each frame.
        public static float unscaledDeltaTime { get; set; }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetFloat(string name, float value) => floats[name] = value;

        public float GetFloat(string name) => floats.TryGetValue(name, out float value) ? value : 0F;

        public void SetColor(string name, Color value) => colors[name] = value;

        public Color GetColor(string name) => colors.TryGetValue(name, out Color value) ? value : default(Color);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1F)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString() => string.Format("RGBA({0:0.##}, {1:0.##}, {2:0.##}, {3:0.##})", r, g, b, a);
    }
}
