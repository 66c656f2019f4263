/*
 * Finds by reflection a method of the given name marked with RPCAttribute, and calls it. Check
 * IsFound before calling GetParameters or Invoke, since both use the found method.
 * RpcArgumentReader builds argument arrays from its parameters.
 */
using System;
using System.Reflection;
using uLink;

/// <summary>
/// The [RPC] method of a name on a type (and its bases when asked), public or not, static or not.
/// </summary>
internal sealed class RpcMethodInfo {
    const BindingFlags AnyMethod = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;

    readonly MethodInfo method;

    public RpcMethodInfo(Type type, string name, bool searchBaseTypes) {
        // Stops at the first match, so a derived type's method shadows a base one; without
        // searchBaseTypes the next type is null and only the given type is searched.
        for(Type current = type; current != null && method == null; current = searchBaseTypes ? current.BaseType : null) {
            foreach(MethodInfo candidate in current.GetMethods(AnyMethod)) {
                if(candidate.Name == name && candidate.IsDefined(typeof(RPCAttribute), true)) {
                    method = candidate;
                    break;
                }
            }
        }
    }

    public bool IsFound() {
        return method != null;
    }

    public ParameterInfo[] GetParameters() {
        return method.GetParameters();
    }

    public object Invoke(object target, object[] args) {
        // A static method gets a null target. DoNotWrapExceptions lets the method's own exception
        // propagate rather than a TargetInvocationException.
        return method.Invoke(method.IsStatic ? null : target, BindingFlags.DoNotWrapExceptions, null, args, null);
    }
}
