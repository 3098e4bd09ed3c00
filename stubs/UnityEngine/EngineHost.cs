// Stand-in for the Unity engine: the frame loop the host drives (EngineHost), Time, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public class YieldInstruction { }
    public class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { internal readonly float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }

    // A running coroutine: a stack of enumerators (nested IEnumerators run inside their parent).
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_root;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        object m_wait;      // null = next frame
        float m_resumeAt;
        int m_frame = -1;   // the frame it last ran in: only end-of-frame waits resume in that same frame

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_root = routine; m_stack.Push(routine); }
        internal void Stop() { m_done = true; EngineHost.s_coroutines.Remove(this); }

        internal bool Ready(bool endOfFramePhase)
        {
            if (m_done) return false;
            if (!m_owner || !m_owner.gameObject.activeInHierarchy) { Stop(); return false; }
            if (m_frame == Time.frameCount && !(m_wait is WaitForEndOfFrame)) return false;
            switch (m_wait)
            {
                case WaitForEndOfFrame _: return endOfFramePhase;
                case WaitForSeconds _: return !endOfFramePhase && Time.time >= m_resumeAt;
                case Coroutine c: return !endOfFramePhase && c.m_done;
                default: return !endOfFramePhase;
            }
        }

        internal void Step()
        {
            m_frame = Time.frameCount;
            while (!m_done)
            {
                m_wait = null;
                var top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(); return; }
                if (!more)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0) { Stop(); return; }
                    continue;
                }
                var y = top.Current;
                switch (y)
                {
                    case IEnumerator nested: m_stack.Push(nested); continue;
                    case Coroutine other: if (other.m_done) continue; m_wait = other; return;
                    case WaitForSeconds w: m_wait = w; m_resumeAt = Time.time + w.m_Seconds; return;
                    // Any other yielded value resumes on the next frame here, the same as null,
                    // whereas Unity waits, for example, for an AsyncOperation to finish.
                    default: m_wait = y; return;
                }
            }
        }
    }

    // The frame loop the host calls.
    public static class EngineHost
    {
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> s_invokes = new List<Invocation>();
        internal sealed class Invocation { public MonoBehaviour owner; public string method; public float at; }

        public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            Input.BeginFrame();

            var scripts = MonoBehaviour.s_scripts.ToArray();
            foreach (var s in scripts)
                if (!s.m_started && s.isActiveAndEnabled) { s.m_started = true; s.Message("Start"); }
            foreach (var s in scripts) if (s.m_started && s.isActiveAndEnabled) s.Message("Update");
            RunInvokes();
            foreach (var s in scripts) if (s.m_started && s.isActiveAndEnabled) s.Message("LateUpdate");
            // Coroutines resume only after LateUpdate here, whereas in Unity null and
            // WaitForSeconds yields resume after Update and before LateUpdate. No FixedUpdate is
            // sent in any frame.
            foreach (var co in s_coroutines.ToArray()) if (co.Ready(false)) co.Step();
            foreach (var co in s_coroutines.ToArray()) if (co.Ready(true)) co.Step();
            Object.FlushDestroys();
            MonoBehaviour.s_scripts.RemoveAll(s => s.m_destroyed);
        }

        static void RunInvokes()
        {
            foreach (var inv in s_invokes.ToArray())
            {
                if (!inv.owner) { s_invokes.Remove(inv); continue; }
                if (inv.at > Time.time || !inv.owner.gameObject.activeInHierarchy) continue;
                s_invokes.Remove(inv);
                inv.owner.Message(inv.method);
            }
        }

        // Destroys every live object (inactive ones too) and clears all pending work, time and input.
        public static void Reset()
        {
            foreach (var o in Object.s_live.ToArray())
                if (o is GameObject go && go.transform.parent == null && !go.m_destroyed) SafeDestroy(go);
            foreach (var o in Object.s_live.ToArray()) if (!o.m_destroyed) SafeDestroy(o);
            Object.ClearRegistry();
            MonoBehaviour.s_scripts.Clear();
            s_coroutines.Clear();
            s_invokes.Clear();
            Time.time = Time.unscaledTime = Time.realtimeSinceStartup = 0f;
            Time.deltaTime = Time.unscaledDeltaTime = 1f / 60f;
            Time.timeScale = 1f;
            Time.frameCount = 0;
            Input.ResetAll();
            RenderTexture.active = null;
        }
        static void SafeDestroy(Object o)
        {
            try { Object.DestroyImmediate(o); } catch (Exception e) { Debug.LogException(e); o.MarkDestroyed(); }
        }
    }
}
