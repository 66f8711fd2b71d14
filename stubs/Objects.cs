// A stand-in for the Unity engine, not the engine itself: objects and components, Instantiate and
// Destroy, the Animator's parameters, Time, Input, Application, and the frame of the running scene
// (SceneManager.Frame), which calls the scripts' Start, FixedUpdate and Update as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
using UnityStandardAssets.CrossPlatformInput;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // The copy gets new instances of the original's components, their public fields copied,
        // and runs in the scene from the next frame.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = new GameObject(original.name + "(Clone)") { tag = original.tag };
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            foreach (Component c in original.components)
            {
                var copy = (Component)Activator.CreateInstance(c.GetType());
                foreach (FieldInfo field in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    field.SetValue(copy, field.GetValue(c));
                }
                clone.Add(copy);
            }
            SceneManager.objects.Add(clone);
            return clone;
        }

        // The object leaves the scene at the end of the frame.
        public static void Destroy(GameObject obj)
        {
            SceneManager.destroyed.Add(obj);
        }
    }

    public class GameObject : Object
    {
        public string tag = "Untagged";
        public readonly Transform transform = new Transform();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform.gameObject = this;
        }

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            return (T)Add(new T());
        }

        internal Component Add(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public enum Space { World, Self }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            rotation = relativeTo == Space.Self ? rotation * Quaternion.Euler(eulers) : Quaternion.Euler(eulers) * rotation;
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
    }

    public class Animator : Component
    {
        public bool applyRootMotion;
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public void SetBool(string name, bool value) => parameters[name] = value;
        public void SetFloat(string name, float value) => parameters[name] = value;
        public bool GetBool(string name) => parameters.TryGetValue(name, out object value) && (bool)value;
    }

    public static class Time
    {
        // The fixed step: every frame runs one physics step of 0.02 s.
        public static float deltaTime => 0.02f;
    }

    public static class Input
    {
        // The keys that the host holds down.
        public static readonly HashSet<string> heldKeys = new HashSet<string>();

        public static bool GetKey(string name) => heldKeys.Contains(name);
    }

    public static class Application
    {
        // The host is told here that the game quits.
        public static event Action quitting;

        public static void Quit() => quitting?.Invoke();
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // The running scene; a prefab is an object that is not in it.
        public static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<GameObject> destroyed = new List<GameObject>();

        internal static IEnumerable<T> Active<T>() => objects.Where(o => o.activeSelf).SelectMany(o => o.components).OfType<T>();

        /// <summary>
        /// One frame: Start on each new behaviour, FixedUpdate on all, one physics step, then Update.
        /// A frame shorter than the step, as at a high frame rate, runs no FixedUpdate or step.
        /// </summary>
        public static void Frame(bool fixedStep = true)
        {
            List<MonoBehaviour> behaviours = Active<MonoBehaviour>().ToList();
            foreach (MonoBehaviour b in behaviours.Where(b => !b.started))
            {
                b.started = true;
                Call(b, "Start");
            }
            if (fixedStep)
            {
                foreach (MonoBehaviour b in behaviours.Where(b => b.gameObject.activeSelf))
                {
                    Call(b, "FixedUpdate");
                }
                Physics.Simulate(Time.deltaTime);
            }
            foreach (MonoBehaviour b in behaviours.Where(b => b.gameObject.activeSelf))
            {
                Call(b, "Update");
            }
            objects.RemoveAll(destroyed.Contains);
            destroyed.Clear();
            // A button press lasts one frame.
            CrossPlatformInputManager.pressed.Clear();
        }

        static void Call(MonoBehaviour behaviour, string method)
        {
            try
            {
                behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                // As the engine logs it: the frame goes on.
                Console.Error.WriteLine(e.InnerException);
            }
        }
    }
}
