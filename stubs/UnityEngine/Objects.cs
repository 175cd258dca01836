// Stand-in for the engine's object model (Unity can't be had here): objects in the scene, their
// components, transforms, Instantiate, Destroy and the messages the engine sends to behaviours.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public class Object
    {
        private static readonly List<GameObject> m_destroyed = new List<GameObject>();

        public virtual string name { get; set; }

        /// <summary>
        /// Copies the original's whole object: children, components and their serialized field
        /// values, with references into the original pointed at the matching copies. The copy is
        /// placed, put in the scene and woken; the copy's match of the original is returned.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var root = original as GameObject ?? (original as Component).gameObject;
            var copies = new Dictionary<Object, Object>();
            var copy = CopyTree(root, copies);
            foreach (var pair in copies)
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    CopyFields(pair.Key, pair.Value, copies);
                }
            }
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var made in copies.Values.OfType<GameObject>())
            {
                made.SendMessage("Awake");
            }
            return (T)copies[original];
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(original.name);
            copy.SetActive(original.activeSelf);
            copy.transform.position = original.transform.position;
            copy.transform.rotation = original.transform.rotation;
            copies[original] = copy;
            copies[original.transform] = copy.transform;
            foreach (var component in original.components.Where(c => !(c is Transform)))
            {
                var made = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Add(made);
                copies[component] = made;
            }
            foreach (var child in original.transform.children)
            {
                CopyTree(child.gameObject, copies).transform.parent = copy.transform;
            }
            return copy;
        }

        private static void CopyFields(Object original, Object copy, Dictionary<Object, Object> copies)
        {
            for (var type = original.GetType(); type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsNotSerialized)
                    {
                        var value = field.GetValue(original);
                        if (value is Object o && copies.TryGetValue(o, out var match))
                        {
                            value = match;
                        }
                        field.SetValue(copy, value);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the object out of the scene at the end of the frame (see DestroyPending).
        /// </summary>
        public static void Destroy(Object obj)
        {
            var gameObject = obj as GameObject ?? (obj as Component)?.gameObject;
            if (gameObject != null && !m_destroyed.Contains(gameObject))
            {
                m_destroyed.Add(gameObject);
            }
        }

        /// <summary>
        /// The end of the frame: destroyed objects and their children get OnDestroy and leave the scene.
        /// </summary>
        public static void DestroyPending()
        {
            var destroyed = m_destroyed.ToList();
            m_destroyed.Clear();
            foreach (var gameObject in destroyed.SelectMany(g => g.transform.GetObjectsInTree()))
            {
                gameObject.SendMessage("OnDestroy");
                GameObject.sceneObjects.Remove(gameObject);
            }
        }

        public static List<T> FindObjectsOfType<T>() where T : Component
        {
            return GameObject.sceneObjects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToList();
        }
    }

    public class GameObject : Object
    {
        /// <summary>
        /// The objects now in the scene; a new object joins it, so the start takes its prefabs out.
        /// </summary>
        public static readonly List<GameObject> sceneObjects = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Add(new Transform());
            sceneObjects.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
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

        /// <summary>
        /// Calls the named method, public or not, on each behaviour of this object; an exception is
        /// printed to standard error, as the engine's console does, and does not stop the caller.
        /// </summary>
        public void SendMessage(string methodName, object value = null)
        {
            var arguments = value == null ? new object[0] : new[] { value };
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToList())
            {
                var method = behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == arguments.Length);
                try
                {
                    method?.Invoke(behaviour, arguments);
                }
                catch (TargetInvocationException e)
                {
                    Console.Error.WriteLine(e.InnerException);
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private Vector3 m_position;
        private Transform m_parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Quaternion rotation { get; set; } = Quaternion.identity;

        /// <summary>
        /// The position in the world; the children move along with it.
        /// </summary>
        public Vector3 position
        {
            get => m_position;
            set
            {
                var delta = value - m_position;
                m_position = value;
                foreach (var child in children)
                {
                    child.position += delta;
                }
            }
        }

        public Transform parent
        {
            get => m_parent;
            set
            {
                m_parent?.children.Remove(this);
                m_parent = value;
                m_parent?.children.Add(this);
            }
        }

        public Transform Find(string name)
        {
            return children.FirstOrDefault(c => c.name == name);
        }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            rotation = Quaternion.LookRotation(worldPosition - position, worldUp);
        }

        internal IEnumerable<GameObject> GetObjectsInTree()
        {
            return new[] { gameObject }.Concat(children.SelectMany(c => c.GetObjectsInTree()));
        }
    }
}
