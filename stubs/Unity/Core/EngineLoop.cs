// Stand-in for Unity's player loop (host-only EngineLoop), Coroutine and AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // The host steps frames: Start (not yet started), Update, coroutines, LateUpdate, then queued destroys.
    public static class EngineLoop
    {
        /// <summary>
        /// Only these messages are sent. There is no FixedUpdate, which Unity's player loop runs on
        /// a fixed timestep.
        /// </summary>
        internal enum Message { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy }
        static readonly string[] names = Enum.GetNames(typeof(Message));
        static readonly Dictionary<Type, MethodInfo[]> methods = new Dictionary<Type, MethodInfo[]>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> pending = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static bool unsorted;

        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (var b in Sorted()) if (b.live && !b.started) { b.started = true; Send(b, Message.Start); }
            foreach (var b in Sorted()) if (b.live && b.started) Send(b, Message.Update);
            foreach (var c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.owner.destroyed || !c.owner.gameObject.activeInHierarchy) c.done = true;
                else if (c.Ready) c.Run();
            }
            coroutines.RemoveAll(c => c.done);
            foreach (var b in Sorted()) if (b.live && b.started) Send(b, Message.LateUpdate);
            FlushDestroys();
        }

        // Destroys every scene object now (with OnDisable/OnDestroy) and resets Time.
        public static void Reset()
        {
            for (var round = 0; round < 10; round++)
            {
                var roots = GameObject.all.FindAll(g => !g.destroyed && g.transform.parent == null && g.InScene);
                foreach (var go in roots) Object.DestroyImmediate(go);
                FlushDestroys();
                if (roots.Count == 0) break;
            }
            coroutines.Clear();
            Time.Reset();
        }

        internal static void QueueDestroy(Object obj) { if (!pending.Contains(obj)) pending.Add(obj); }

        static void FlushDestroys()
        {
            while (pending.Count > 0)
            {
                var batch = pending.ToArray();
                pending.Clear();
                foreach (var obj in batch) Object.DestroyImmediate(obj);
            }
        }

        internal static void Register(MonoBehaviour b) { behaviours.Add(b); unsorted = true; }
        internal static void Unregister(MonoBehaviour b) => behaviours.Remove(b);

        // By [DefaultExecutionOrder] of the type, then creation order.
        static MonoBehaviour[] Sorted()
        {
            if (unsorted)
            {
                behaviours.Sort((a, b) => a == b ? 0 : Order(a.GetType()) != Order(b.GetType()) ? Order(a.GetType()).CompareTo(Order(b.GetType())) : a.Serial.CompareTo(b.Serial));
                unsorted = false;
            }
            return behaviours.ToArray();
        }

        static int Order(Type type)
        {
            if (!orders.TryGetValue(type, out var order))
                orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return order;
        }

        // Messages are parameterless instance methods of any visibility, the most derived one wins.
        internal static void Send(MonoBehaviour b, Message message)
        {
            if (!methods.TryGetValue(b.GetType(), out var found))
            {
                found = new MethodInfo[names.Length];
                for (var i = 0; i < names.Length; i++)
                    for (var t = b.GetType(); t != typeof(MonoBehaviour) && found[i] == null; t = t.BaseType)
                        found[i] = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[b.GetType()] = found;
            }
            var method = found[(int)message];
            if (method == null) return;
            try
            {
                if (method.Invoke(b, null) is IEnumerator routine) b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        object wait;
        int waitFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        // null (or any other value) waits one frame; an AsyncOperation waits for isDone, a Coroutine for its end.
        internal bool Ready => wait is AsyncOperation a ? a.isDone && Time.frameCount > waitFrame
            : wait is Coroutine c ? c.done : Time.frameCount > waitFrame;

        // Runs to the next yield; a yielded IEnumerator runs nested, the outer one continuing when it ends.
        internal void Run()
        {
            while (!done)
            {
                if (stack.Count == 0) { done = true; return; }
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                wait = top.Current;
                waitFrame = Time.frameCount;
                return;
            }
        }
    }

    // Complete unless a subclass clears isDone and sets it again when its work ends.
    public class AsyncOperation
    {
        /// <summary>
        /// Only isDone exists, and it is true by default. Unity's AsyncOperation also has progress,
        /// priority, allowSceneActivation and a completed event.
        /// </summary>
        public bool isDone { get; protected internal set; } = true;
    }
}
