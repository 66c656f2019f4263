// GameObject: stand-in for the game engine's (UnityEngine) game object; the real engine can't be had
// here. Holds behaviours and passes messages to them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
    /// <summary>
    /// Keeps the behaviours added to this object, registers each with Engine so it gets frames, and
    /// delivers named messages to them by reflection.
    /// </summary>
    public class GameObject : Object {
        readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        public HideFlags hideFlags { get; set; }

        /// <summary>Adds a new T to this object and calls its Awake at once.</summary>
        public T AddComponent<T>() where T : MonoBehaviour, new() {
            T behaviour = new T();
            behaviour.gameObject = this;
            behaviours.Add(behaviour);
            Engine.Add(behaviour);
            Engine.Call(behaviour, "Awake");
            return behaviour;
        }

        public void SendMessage(string methodName, SendMessageOptions options) {
            Send(methodName, false, null, options);
        }

        /// <summary>Calls the one-parameter method that takes value, or else a parameterless one.</summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options) {
            Send(methodName, true, value, options);
        }

        void Send(string methodName, bool hasValue, object value, SendMessageOptions options) {
            bool received = false;
            foreach(MonoBehaviour behaviour in behaviours.ToArray()) {
                MethodInfo method = hasValue ? FindReceiver(behaviour.GetType(), methodName, value) : null;
                object[] args = new object[] { value };
                if(method == null) {
                    method = Engine.FindMethod(behaviour.GetType(), methodName);
                    args = null;
                }
                if(method != null) {
                    received = true;
                    Engine.Invoke(behaviour, method, args);
                }
            }
            // Unity logs this as an error through its debug log; this stub writes it to the
            // standard error stream instead.
            if(!received && options == SendMessageOptions.RequireReceiver) {
                Console.Error.WriteLine("SendMessage " + methodName + " has no receiver!");
            }
        }

        static MethodInfo FindReceiver(Type type, string methodName, object value) {
            for(Type t = type; t != null; t = t.BaseType) {
                foreach(MethodInfo method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    ParameterInfo[] parameters = method.GetParameters();
                    if(method.Name == methodName && parameters.Length == 1 && Accepts(parameters[0].ParameterType, value)) {
                        return method;
                    }
                }
            }
            return null;
        }

        static bool Accepts(Type parameterType, object value) {
            if(value == null) {
                return !parameterType.IsValueType || Nullable.GetUnderlyingType(parameterType) != null;
            }
            return parameterType.IsInstanceOfType(value);
        }
    }
}
