// Engine: stand-in for the game engine's (UnityEngine) main loop; the real engine can't be had here.
// The host (an example or a test) calls RunFrame for each frame and Quit at the end.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
    public static class Engine {
        /// <summary>A coroutine: the stack of routines it is inside, innermost on top.</summary>
        sealed class Coroutine {
            internal MonoBehaviour owner;
            internal Stack<IEnumerator> routines = new Stack<IEnumerator>();
        }

        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// Calls Update on every live behaviour, then steps each coroutine that was running when the frame
        /// began once (one started during this frame took its first step when it started).
        /// </summary>
        public static void RunFrame() {
            Coroutine[] running = coroutines.ToArray();
            foreach(MonoBehaviour behaviour in behaviours.ToArray()) {
                if(behaviours.Contains(behaviour)) {
                    Call(behaviour, "Update");
                }
            }
            foreach(Coroutine coroutine in running) {
                if(coroutines.Contains(coroutine) && !Step(coroutine)) {
                    coroutines.Remove(coroutine);
                }
            }
        }

        /// <summary>Calls OnApplicationQuit on each behaviour, then drops every behaviour and coroutine.</summary>
        public static void Quit() {
            foreach(MonoBehaviour behaviour in behaviours.ToArray()) {
                Call(behaviour, "OnApplicationQuit");
            }
            behaviours.Clear();
            coroutines.Clear();
        }

        internal static void Add(MonoBehaviour behaviour) {
            behaviours.Add(behaviour);
        }

        internal static MonoBehaviour FindBehaviour(Type type) {
            return behaviours.Find(behaviour => type.IsInstanceOfType(behaviour));
        }

        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
            if(routine == null) {
                throw new ArgumentNullException("routine");
            }
            Coroutine coroutine = new Coroutine { owner = owner };
            coroutine.routines.Push(routine);
            if(Step(coroutine)) {
                coroutines.Add(coroutine);
            }
        }

        /// <summary>
        /// Runs the coroutine to its next wait: a yielded IEnumerator runs nested at once and its parent goes
        /// on when it ends; any other yielded value (null included) waits a frame. False when it ended or threw.
        /// </summary>
        static bool Step(Coroutine coroutine) {
            try {
                while(coroutine.routines.Count > 0) {
                    IEnumerator top = coroutine.routines.Peek();
                    if(!top.MoveNext()) {
                        coroutine.routines.Pop();
                    } else if(top.Current is IEnumerator) {
                        coroutine.routines.Push((IEnumerator)top.Current);
                    } else {
                        return true;
                    }
                }
            } catch(Exception e) {
                LogException(e, "a coroutine of " + coroutine.owner);
            }
            return false;
        }

        /// <summary>Calls the parameterless method of that name, if the behaviour has one.</summary>
        internal static void Call(MonoBehaviour behaviour, string methodName) {
            MethodInfo method = FindMethod(behaviour.GetType(), methodName);
            if(method != null) {
                Invoke(behaviour, method, null);
            }
        }

        /// <summary>The parameterless instance method of that name, of any visibility, on type or its bases.</summary>
        internal static MethodInfo FindMethod(Type type, string methodName) {
            for(Type t = type; t != null; t = t.BaseType) {
                MethodInfo method = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if(method != null) {
                    return method;
                }
            }
            return null;
        }

        /// <summary>Calls the method; an exception it throws is written to stderr, as the engine logs it.</summary>
        internal static void Invoke(MonoBehaviour behaviour, MethodInfo method, object[] args) {
            try {
                method.Invoke(behaviour, args);
            } catch(TargetInvocationException e) {
                LogException(e.InnerException, method.Name + " of " + behaviour);
            }
        }

        static void LogException(Exception e, string where) {
            Console.Error.WriteLine("Exception in " + where + ": " + e);
        }
    }
}
