using System;
using System.Reflection;
using uLink;

/// <summary>
/// Reads an RPC's arguments in parameter order; a parameter of the info type gets the message info.
/// </summary>
internal sealed class RpcArgumentReader {
    readonly ParameterInfo[] parameters;
    readonly Type infoType;

    public RpcArgumentReader(RpcMethodInfo method, RuntimeTypeHandle infoTypeHandle) {
        parameters = method.GetParameters();
        infoType = Type.GetTypeFromHandle(infoTypeHandle);
    }

    public object[] ReadArguments(BitStream stream, object info) {
        object[] args = new object[parameters.Length];
        for(int i = 0; i < parameters.Length; i++) {
            Type type = parameters[i].ParameterType;
            args[i] = type == infoType ? info : stream.ReadObject(type);
        }
        return args;
    }
}
