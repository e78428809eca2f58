// Stand-in for the Unity engine: the player loop that runs lifecycle messages, coroutines, invokes, OnGUI and destroys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<Behaviour> pendingStart = new List<Behaviour>();
        private static readonly List<(Object target, float time)> destroyQueue = new List<(Object, float)>();
        private static readonly List<InvokeEntry> invokes = new List<InvokeEntry>();
        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> executionOrders = new Dictionary<Type, int>();
        private static int addCounter;

        private sealed class InvokeEntry
        {
            public MonoBehaviour target;
            public string method;
            public float time;
            public int frame;
        }

        internal static void Register(GameObject go) => gameObjects.Add(go);

        internal static IEnumerable<GameObject> AllGameObjects() => gameObjects.Where(g => !g.destroyed).ToArray();

        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T self) found.Add(self);
                foreach (Component c in go.components)
                {
                    if (c is T t && !c.destroyed) found.Add(t);
                }
            }
            return found;
        }

        /// <summary>Read once per type: the frame sorts every behaviour by it.</summary>
        internal static int ExecutionOrder(Type type)
        {
            if (!executionOrders.TryGetValue(type, out int order))
            {
                order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                executionOrders[type] = order;
            }
            return order;
        }

        /// <summary>Finds a parameterless message (or one taking an argument type) on the type or its bases.</summary>
        internal static MethodInfo Message(Type type, string name, Type argument = null)
        {
            if (messageCache.TryGetValue((type, name), out MethodInfo cached)) return cached;
            MethodInfo method = null;
            for (Type t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, argument == null ? Type.EmptyTypes : new[] { argument }, null);
            }
            messageCache[(type, name)] = method;
            return method;
        }

        internal static void Send(Component target, string name, object argument = null)
        {
            MethodInfo method = Message(target.GetType(), name, argument?.GetType() is Type t && typeof(Collider).IsAssignableFrom(t) ? typeof(Collider) : null);
            if (method == null) return;
            try
            {
                object result = method.Invoke(target, argument == null ? null : new[] { argument });
                // Any message returning an enumerator is started as a coroutine here, whereas
                // Unity does not run Awake, Update or LateUpdate as coroutines.
                if (result is System.Collections.IEnumerator routine && target is MonoBehaviour mono) mono.StartCoroutine(routine);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
            }
        }

        internal static void ComponentAdded(Component component)
        {
            if (component is Behaviour behaviour)
            {
                behaviour.addIndex = addCounter++;
                pendingStart.Add(behaviour);
                if (component.gameObject.activeInHierarchy) Activate(behaviour);
            }
            else if (component is Collider || component is Rigidbody)
            {
                Physics.Changed();
            }
        }

        private static void Activate(Behaviour behaviour)
        {
            if (!behaviour.awoken)
            {
                behaviour.awoken = true;
                Send(behaviour, "Awake");
                if (behaviour.destroyed) return;
            }
            if (behaviour.isActiveAndEnabled) Send(behaviour, "OnEnable");
        }

        private static void Deactivate(Behaviour behaviour)
        {
            Send(behaviour, "OnDisable");
            if (behaviour is MonoBehaviour mono) mono.StopAllCoroutines();
        }

        internal static List<Behaviour> BehavioursUnder(GameObject root, bool activeOnly)
        {
            List<Behaviour> list = new List<Behaviour>();
            Collect(root.transform, list, activeOnly);
            return list;
        }

        private static void Collect(Transform t, List<Behaviour> list, bool activeOnly)
        {
            foreach (Component c in t.gameObject.components.ToArray())
            {
                if (c is Behaviour b && !b.destroyed && (!activeOnly || b.isActiveAndEnabled)) list.Add(b);
            }
            foreach (Transform child in t.children.ToArray()) Collect(child, list, activeOnly);
        }

        internal static void ActivationChanged(List<Behaviour> before, GameObject go)
        {
            if (go.activeInHierarchy)
            {
                foreach (Behaviour b in BehavioursUnder(go, false))
                {
                    if (!b.destroyed && b.gameObject.activeInHierarchy && !before.Contains(b)) Activate(b);
                }
            }
            else
            {
                foreach (Behaviour b in before) Deactivate(b);
            }
            Physics.Changed();
        }

        internal static void EnabledChanged(Behaviour behaviour, bool wasActiveAndEnabled)
        {
            if (!behaviour.gameObject.activeInHierarchy) return;
            if (behaviour.enabled && !wasActiveAndEnabled) Activate(behaviour);
            else if (!behaviour.enabled && wasActiveAndEnabled) Send(behaviour, "OnDisable");
        }

        internal static void ScheduleDestroy(Object target, float time)
        {
            destroyQueue.Add((target, time));
        }

        internal static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c);
                go.transform.parent?.children.Remove(go.transform);
                go.destroyed = true;
                gameObjects.Remove(go);
            }
            else if (target is Component component && !(target is Transform))
            {
                DestroyComponent(component);
                component.gameObject.components.Remove(component);
            }
            else
            {
                target.destroyed = true;
            }
            Physics.Changed();
        }

        private static void DestroyComponent(Component component)
        {
            if (component.destroyed) return;
            if (component is Behaviour b)
            {
                if (b.isActiveAndEnabled) Deactivate(b);
                if (b.awoken) Send(b, "OnDestroy");
                if (b is MonoBehaviour mono) mono.StopAllCoroutines();
                pendingStart.Remove(b);
            }
            component.OnDestroyInternal();
            component.destroyed = true;
        }

        internal static void ScheduleInvoke(MonoBehaviour target, string method, float delay)
        {
            invokes.Add(new InvokeEntry { target = target, method = method, time = Time.time + delay, frame = Time.frameCount });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method) =>
            invokes.RemoveAll(i => i.target == (Object)target && i.method == method);


        private static List<Behaviour> Running() =>
            gameObjects.ToArray()
                .Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<Behaviour>())
                .Where(b => !b.destroyed && b.enabled && b.started)
                .OrderBy(b => ExecutionOrder(b.GetType())).ThenBy(b => b.addIndex)
                .ToList();

        private static void RunStarts()
        {
            while (true)
            {
                Behaviour[] ready = pendingStart
                    .Where(b => !b.destroyed && b.awoken && b.isActiveAndEnabled)
                    .OrderBy(b => ExecutionOrder(b.GetType())).ThenBy(b => b.addIndex)
                    .ToArray();
                if (ready.Length == 0) return;
                foreach (Behaviour b in ready)
                {
                    pendingStart.Remove(b);
                    if (b.destroyed || !b.isActiveAndEnabled) continue;
                    b.started = true;
                    Send(b, "Start");
                }
            }
        }

        internal static void Frame(float deltaTime, Event inputEvent)
        {
            Time.Advance(deltaTime);
            // No FixedUpdate message is sent, and physics steps once per frame by the frame's
            // time, unlike Unity's fixed-timestep loop.
            Physics.Step(deltaTime);
            RunStarts();
            List<Behaviour> running = Running();
            foreach (Behaviour b in running)
            {
                if (b.isActiveAndEnabled) Send(b, "Update");
            }
            AI.NavMeshAgent.StepAll(deltaTime);
            foreach (Behaviour b in running)
            {
                if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            }
            // Coroutines resume after LateUpdate here, while Unity resumes those waiting on null
            // after Update and before LateUpdate.
            foreach (MonoBehaviour mono in running.OfType<MonoBehaviour>())
            {
                foreach (Coroutine c in mono.coroutines.ToArray())
                {
                    if (mono.destroyed || !mono.gameObject.activeInHierarchy) break;
                    if (c.Ready) c.Step();
                }
            }
            RunInvokes();
            // Recomputed: objects switched on during the frame draw this frame, as in Unity.
            GUI.RunPasses(Running().Where(b => Message(b.GetType(), "OnGUI") != null).ToList(), inputEvent);
            RunDestroys();
            SceneManagement.SceneManager.RunPendingLoad();
            Input.EndFrame();
        }

        private static void RunInvokes()
        {
            foreach (InvokeEntry entry in invokes.ToArray())
            {
                if (!invokes.Contains(entry) || entry.frame >= Time.frameCount || Time.time < entry.time) continue;
                if (!entry.target)
                {
                    invokes.Remove(entry);
                    continue;
                }
                invokes.Remove(entry);
                if (!entry.target.gameObject.activeInHierarchy) continue;
                MethodInfo method = Message(entry.target.GetType(), entry.method);
                if (method == null) continue;
                try
                {
                    method.Invoke(entry.target, null);
                }
                catch (TargetInvocationException exception)
                {
                    Debug.LogException(exception.InnerException ?? exception);
                }
            }
        }

        private static void RunDestroys()
        {
            foreach (var entry in destroyQueue.ToArray())
            {
                if (entry.time > Time.time) continue;
                destroyQueue.Remove(entry);
                DestroyNow(entry.target);
            }
        }

        /// <summary>Destroys every root object not kept across scene loads (all of them when everything is true).</summary>
        internal static void ClearScene(bool everything)
        {
            foreach (GameObject go in gameObjects.ToArray())
            {
                if (!go.destroyed && go.transform.parent == null && (everything || !go.dontDestroyOnLoad)) DestroyNow(go);
            }
            destroyQueue.RemoveAll(d => !d.target);
            invokes.RemoveAll(i => !i.target);
            if (everything)
            {
                destroyQueue.Clear();
                invokes.Clear();
                pendingStart.Clear();
            }
        }

        /// <summary>
        /// Quad and plane primitives get box colliders here, unlike Unity, which gives them mesh
        /// colliders.
        /// </summary>
        internal static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Cylinder:
                case PrimitiveType.Capsule:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Quad:
                    go.AddComponent<BoxCollider>().size = new Vector3(1f, 1f, 0.001f);
                    break;
                default:
                    go.AddComponent<BoxCollider>();
                    break;
            }
            return go;
        }

        /// <summary>Copies a game object, its children and its components' fields.</summary>
        internal static Object Clone(Object original, Transform parent)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            GameObject copy = CloneTree(source, parent);
            return original is GameObject ? copy : copy.GetComponent(original.GetType());
        }

        private static GameObject CloneTree(GameObject source, Transform parent)
        {
            GameObject copy = new GameObject(source.name + (parent == null ? "(Clone)" : ""));
            copy.SetActive(false);
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components.Skip(1).Where(c => !c.destroyed))
            {
                Component added = copy.GetComponent(c.GetType()) ?? copy.AddComponent(c.GetType());
                // Every writable field is copied, private and non-serialized ones included, and
                // references are copied as they are, still pointing into the source hierarchy;
                // Unity's Instantiate copies serialized fields only and remaps references inside
                // the copied hierarchy to the copies.
                for (Type t = c.GetType(); t != null && t.Assembly != typeof(Engine).Assembly; t = t.BaseType)
                {
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!field.IsInitOnly) field.SetValue(added, field.GetValue(c));
                    }
                }
            }
            foreach (Transform child in source.transform.children.ToArray()) CloneTree(child.gameObject, copy.transform);
            copy.SetActive(source.activeSelf);
            return copy;
        }
    }
}
