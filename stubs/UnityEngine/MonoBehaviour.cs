// Stand-in for the engine's MonoBehaviour, coroutines and script attributes (the engine can't be
// had here). EngineLoop.RunFrame is the stand-in's own: the host calls it to run one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs the routine up to its first yield at once; the rest runs frame by frame.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineLoop.Start(this, routine);
        }

        internal void Wake()
        {
            this.Send("Awake");
            EngineLoop.QueueStart(this);
        }

        /// <summary>
        /// Calls the script's own method of that name with no arguments, if it has one. What it
        /// throws is logged, as the engine does.
        /// </summary>
        internal object Send(string message)
        {
            for (var type = this.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                {
                    continue;
                }

                try
                {
                    return method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    return null;
                }
            }

            return null;
        }

        internal override void Release()
        {
            this.Send("OnDestroy");
            base.Release();
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal Coroutine awaited;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    /// <summary>
    /// The frame loop: the Starts queued since the last frame, then each coroutine whose wait is
    /// over. A coroutine waits one frame for whatever it yields (null, a WWW, an
    /// AssetBundleRequest), or until a yielded Coroutine has ended.
    /// </summary>
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> starting = new List<MonoBehaviour>();
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static void QueueStart(MonoBehaviour behaviour)
        {
            starting.Add(behaviour);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            Step(coroutine);
            if (!coroutine.done)
            {
                running.Add(coroutine);
            }

            return coroutine;
        }

        /// <summary>
        /// Runs one frame; returns whether a Start or a coroutine is still left to run.
        /// </summary>
        public static bool RunFrame()
        {
            var due = running.ToArray();
            var starts = starting.ToArray();
            starting.Clear();
            foreach (var behaviour in starts)
            {
                if (behaviour != null && behaviour.Send("Start") is IEnumerator routine)
                {
                    behaviour.StartCoroutine(routine);
                }
            }

            foreach (var coroutine in due)
            {
                if (coroutine.owner == null)
                {
                    // The owner was destroyed, which stops its coroutines.
                    coroutine.done = true;
                }
                else if (coroutine.awaited == null || coroutine.awaited.done)
                {
                    Step(coroutine);
                }
            }

            running.RemoveAll(c => c.done);
            return starting.Count > 0 || running.Count > 0;
        }

        static void Step(Coroutine coroutine)
        {
            try
            {
                if (coroutine.routine.MoveNext())
                {
                    coroutine.awaited = coroutine.routine.Current as Coroutine;
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }

            coroutine.done = true;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type type)
        {
            this.type = type;
        }

        public Type type { get; }
    }
}
