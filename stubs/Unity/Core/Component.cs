// Stand-in for Unity's Component, Behaviour and MonoBehaviour: look-ups, enabled state, messages and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        // Instantiate hook: fills this fresh copy from source (see the note at the top of Object.cs).
        internal virtual void CopyFrom(Component source, Func<Object, Object> remap)
        {
            if (this is MonoBehaviour b)
            {
                Copier.CopySerialized(source, this, typeof(MonoBehaviour), remap, 0);
                b.m_Enabled = ((Behaviour)source).m_Enabled;
            }
            else Copier.CopyFields(source, this, remap, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform) { Debug.LogError("Destroying the transform component is not allowed: destroy the GameObject instead."); return; }
            if (this is MonoBehaviour b) { b.Disable(); b.Destroyed(); }
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (this is MonoBehaviour b) b.Refresh(); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Runtime state: Awake done, Start done, OnEnable called (and OnDisable not yet).
        internal bool awoken, started, live;

        // Awake when the object becomes active in the scene, then OnEnable/OnDisable as enabled and activity change.
        internal void Refresh()
        {
            if (destroyed) return;
            if (!awoken && Active)
            {
                awoken = true;
                EngineLoop.Send(this, EngineLoop.Message.Awake);
                if (destroyed) return;
            }
            var want = awoken && m_Enabled && Active;
            if (want == live) return;
            live = want;
            if (!want && !gameObject.activeInHierarchy) StopAllCoroutines();
            EngineLoop.Send(this, want ? EngineLoop.Message.OnEnable : EngineLoop.Message.OnDisable);
        }

        bool Active => gameObject.activeInHierarchy && gameObject.InScene;

        internal void Disable()
        {
            if (!live) return;
            live = false;
            EngineLoop.Send(this, EngineLoop.Message.OnDisable);
        }

        internal void Destroyed()
        {
            StopAllCoroutines();
            if (awoken) EngineLoop.Send(this, EngineLoop.Message.OnDestroy);
            EngineLoop.Unregister(this);
        }

        // Runs at once up to the first yield, like Unity; EngineLoop resumes it after Update.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            EngineLoop.coroutines.Add(c);
            c.Run();
            return c;
        }

        public void StopAllCoroutines() { foreach (var c in EngineLoop.coroutines) if (ReferenceEquals(c.owner, this)) c.done = true; }
    }
}
