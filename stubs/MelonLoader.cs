// Stand-in for MelonLoader, the host that loads the mod: only the members the mod and the example call.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author) => SystemType = type;
    }

    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string message) => Console.WriteLine(message);
        public static void Error(string message) => Console.Error.WriteLine("[ERROR] " + message);
    }

    public static class MelonCoroutines
    {
        private class Routine(IEnumerator body)
        {
            public IEnumerator Body = body;
            public float Wait;
        }

        private static readonly List<Routine> routines = new();

        // Runs the coroutine to its first yield, as Unity does, and keeps it.
        public static void Start(IEnumerator routine)
        {
            var kept = new Routine(routine);
            if (Resume(kept))
            {
                routines.Add(kept);
            }
        }

        // Called by the host once a frame with that frame's seconds.
        public static void Step(float deltaTime)
        {
            foreach (var kept in routines.ToArray())
            {
                kept.Wait -= deltaTime;
                if (kept.Wait <= 0 && !Resume(kept))
                {
                    routines.Remove(kept);
                }
            }
        }

        // A WaitForSeconds holds the coroutine for its seconds; any other yield, until the next frame.
        private static bool Resume(Routine kept)
        {
            if (!kept.Body.MoveNext())
            {
                return false;
            }
            kept.Wait = (kept.Body.Current as WaitForSeconds)?.Seconds ?? 0f;
            return true;
        }
    }
}
