// Stand-in for the engine's Behaviour and MonoBehaviour (UnityEngine): enabled state, the script
// messages (Awake, OnEnable, Start, Update, OnGUI, OnDisable, OnDestroy, found by name, private ones
// too) and coroutines (Coroutine, StartCoroutine, StopAllCoroutines).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value)
                    return;
                m_enabled = value;
                if (this is MonoBehaviour mb && !m_destroyed)
                    mb.EngineRefresh();
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_enabled && gameObject != null && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        // Every MonoBehaviour not yet destroyed, in creation order (the frame walks it).
        internal static readonly List<MonoBehaviour> AllBehaviours = new List<MonoBehaviour>();

        internal bool m_awoken;
        internal bool m_onEnabled;
        internal bool m_started;

        public MonoBehaviour()
        {
            AllBehaviours.Add(this);
        }

        // Awake once the object is first active in a scene; OnEnable/OnDisable as "live and enabled" flips.
        internal void EngineRefresh()
        {
            if (m_destroying || m_destroyed || gameObject == null)
                return;
            if (!m_awoken && gameObject.IsLive)
            {
                m_awoken = true;
                EngineSend("Awake");
            }
            bool live = gameObject.IsLive;
            bool want = live && m_enabled && !m_destroyed && !m_destroying;
            if (want != m_onEnabled)
            {
                m_onEnabled = want;
                EngineSend(want ? "OnEnable" : "OnDisable");
            }
            // An inactive object's coroutines stop; a disabled behaviour's keep running.
            if (!live)
                StopAllCoroutines();
        }

        internal void EngineDisable()
        {
            m_destroying = true;
            if (m_onEnabled)
            {
                m_onEnabled = false;
                EngineSend("OnDisable");
            }
            StopAllCoroutines();
        }

        internal void EngineDestroy()
        {
            if (m_awoken)
                EngineSend("OnDestroy");
            StopAllCoroutines();
        }

        internal void EngineStart()
        {
            m_started = true;
            object result = EngineSend("Start");
            if (result is IEnumerator routine)
                StartCoroutine(routine);
        }

        // Calls the parameterless method of that name declared on the script or its bases.
        internal object EngineSend(string message)
        {
            MethodInfo m = FindMessage(GetType(), message);
            if (m == null)
                return null;
            try
            {
                return m.Invoke(this, null);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                EngineHost.ReportException(GetType().Name + "." + message, ex.InnerException);
                return null;
            }
        }

        internal static bool HasMessage(Type type, string message)
        {
            return FindMessage(type, message) != null;
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            MethodInfo found;
            if (s_messages.TryGetValue((type, message), out found))
                return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                                             | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            s_messages[(type, message)] = found;
            return found;
        }

        // ---- coroutines ----

        // Runs to the first yield at once; later steps run once per frame after Update.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
                throw new ArgumentNullException(nameof(routine));
            if (gameObject == null || !gameObject.IsLive || m_destroying)
            {
                EngineHost.ReportError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(this, routine);
            co.lastFrame = EngineHost.FrameCount;
            if (co.Step())
                Coroutine.Running.Add(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in Coroutine.Running)
                if (co.owner == this)
                    co.done = true;
        }
    }

    // A running coroutine. A yielded IEnumerator runs nested (its first step at once) and the outer
    // one carries on when it ends; a yielded Coroutine is waited for; anything else means next frame.
    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();

        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool done;
        internal int lastFrame;
        private Coroutine m_waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            m_stack.Push(routine);
        }

        // False once finished (or stopped).
        internal bool Step()
        {
            while (!done)
            {
                if (m_stack.Count == 0)
                {
                    done = true;
                    break;
                }
                IEnumerator top = m_stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    EngineHost.ReportException("coroutine of " + owner.GetType().Name, ex);
                    done = true;
                    break;
                }
                if (done)
                    break;
                if (!more)
                {
                    m_stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                m_waitFor = current as Coroutine;
                return true;
            }
            return false;
        }

        // One frame's resume pass over the coroutines that were running when it began.
        internal static void ResumeAll(int frame)
        {
            foreach (Coroutine co in Running.ToArray())
            {
                if (co.done || co.lastFrame == frame)
                    continue;
                if (!Object.IsAlive(co.owner))
                {
                    co.done = true;
                    continue;
                }
                if (co.m_waitFor != null && !co.m_waitFor.done)
                    continue;
                co.m_waitFor = null;
                co.lastFrame = frame;
                co.Step();
            }
            Running.RemoveAll(c => c.done);
        }
    }
}
