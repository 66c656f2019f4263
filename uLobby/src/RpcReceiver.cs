/*
 * Resolves an RPC name, at construction, to exactly one method on one of a set of receiver
 * objects, then invokes that method with arguments decoded from a uLink BitStream. The constructor
 * does all the lookup. InvokeRpc afterwards only reads the stored target, method and argument
 * reader, and does nothing if lookup failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using uLink;

internal sealed class RpcReceiver {
    RpcMethodInfo rpcMethod;
    RpcArgumentReader argumentReader;
    object target;

    public RpcReceiver(object[] receivers, string rpcName, RuntimeTypeHandle typeHandle) {
        FindReceiver(receivers, rpcName, typeHandle);
    }

    public RpcMethodInfo GetRpcMethod() {
        return rpcMethod;
    }

    void SetRpcMethod(RpcMethodInfo method) {
        rpcMethod = method;
    }

    public RpcArgumentReader GetArgumentReader() {
        return argumentReader;
    }

    void SetArgumentReader(RpcArgumentReader reader) {
        argumentReader = reader;
    }

    public object GetTarget() {
        return target;
    }

    void SetTarget(object value) {
        target = value;
    }

    void FindReceiver(object[] receivers, string rpcName, RuntimeTypeHandle typeHandle) {
        // A name such as "Player:Move" splits at its first colon into typeName "Player" and
        // rpcName "Move"; without a colon typeName stays empty and every receiver is searched.
        string typeName = "";
        int separator = rpcName.IndexOf(':');
        if(separator != -1) {
            typeName = rpcName.Substring(0, separator);
            rpcName = rpcName.Substring(separator + 1);
        }
        RpcMethodInfo method;
        foreach(object candidate in receivers) {
            // Matches the short runtime type name, not the namespace-qualified one.
            if(string.IsNullOrEmpty(typeName) || candidate.GetType().Name == typeName) {
                method = new RpcMethodInfo(candidate.GetType(), rpcName, true);
                if(method.IsFound()) {
                    // A second match is ambiguous: the target is cleared and the search stops, so
                    // the receiver stays unusable and no argument reader is built.
                    if(GetTarget() != null) {
                        uLobby.Log.Error(uLobby.LogFlags.RPC, "Found two or more RPCs named '", rpcName, "'");
                        SetTarget(null);
                        return;
                    }
                    SetTarget(candidate);
                    SetRpcMethod(method);
                }
            }
        }
        if(GetTarget() != null) {
            SetArgumentReader(new RpcArgumentReader(GetRpcMethod(), typeHandle));
        } else {
            uLobby.Log.Error(uLobby.LogFlags.RPC, "No receiver found for RPC '", rpcName, "'");
        }
    }

    public bool InvokeRpc(uLink.BitStream stream, object info) {
        if(GetTarget() == null) {
            return false;
        }
        object[] args = GetArgumentReader().ReadArguments(stream, info);
        object result = GetRpcMethod().Invoke(GetTarget(), args);
        // An RPC that returns an IEnumerator is started as a coroutine when the target is a
        // MonoBehaviour; on any other target the enumerator is not run. The call reports success
        // either way once the method has returned.
        if(result is IEnumerator && GetTarget() is MonoBehaviour) {
            MonoBehaviour behaviour = (MonoBehaviour)GetTarget();
            uLobby.Log.Debug(uLobby.LogFlags.RPC, "RPC returned IEnumerator so a coroutine with it is started on ", behaviour);
            behaviour.StartCoroutine(result as IEnumerator);
        }
        return true;
    }
}
