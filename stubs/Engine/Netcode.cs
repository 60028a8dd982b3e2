// Stands in for Unity Netcode for GameObjects (NGO): NetworkManager, NetworkBehaviour and the [Rpc] attribute.
// There is no network here: the Weaver build step (stubs/Weaver) puts a prologue in every [Rpc] method
// that calls NetworkManager.BeginRpc, which records the call in NetworkManager.Singleton.Outbox and tells
// whether the body runs on this peer. The host plays the other peers by calling Deliver.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace Unity.Netcode
{
    public enum SendTo
    {
        Owner,
        NotOwner,
        Server,
        NotServer,
        NotMe
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target)
        {
            Target = target;
        }

        public SendTo Target { get; }

        // Kept for the callers; nothing here enforces it.
        public bool RequireOwnership { get; set; }
    }

    // One RPC call as this peer sent it; the host reads these from NetworkManager.Singleton.Outbox.
    public class RpcMessage
    {
        public NetworkBehaviour Behaviour;
        public string Method;
        public object[] Args;
        public SendTo Target;

        public override string ToString()
        {
            return Method + "(" + string.Join(", ", Args) + ") -> " + Target;
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; set; }

        public bool IsServer { get; set; }

        public bool IsHost { get; set; }

        public ulong LocalClientId { get; set; }

        // Every RPC called on this peer, in call order; the host delivers and clears them.
        public List<RpcMessage> Outbox = new List<RpcMessage>();

        // Set by Deliver for the one call it makes, so that call's own prologue lets the body run.
        [ThreadStatic]
        private static NetworkBehaviour deliveringBehaviour;

        [ThreadStatic]
        private static string deliveringMethod;

        private static readonly Dictionary<(Type, string, int), MethodInfo> rpcMethods =
            new Dictionary<(Type, string, int), MethodInfo>();

        // Called first thing by every woven [Rpc] method: records the call and returns whether its body
        // runs on this peer (false makes the method return at once, as NGO's generated code does).
        public static bool BeginRpc(NetworkBehaviour behaviour, string method, object[] args)
        {
            if (deliveringMethod != null)
            {
                bool isDelivered = ReferenceEquals(deliveringBehaviour, behaviour) && deliveringMethod == method;
                deliveringBehaviour = null;
                deliveringMethod = null;
                if (isDelivered)
                {
                    return true;
                }
            }
            NetworkManager manager = Singleton;
            SendTo target = FindRpc(behaviour.GetType(), method, args).GetCustomAttribute<RpcAttribute>().Target;
            manager.Outbox.Add(new RpcMessage { Behaviour = behaviour, Method = method, Args = args, Target = target });
            switch (target)
            {
                case SendTo.NotMe:
                    return false;
                case SendTo.Server:
                    return manager.IsServer;
                case SendTo.NotServer:
                    return !manager.IsServer;
                case SendTo.Owner:
                    return behaviour.IsOwner;
                case SendTo.NotOwner:
                    return !behaviour.IsOwner;
                default:
                    return true;
            }
        }

        // Runs the RPC's body once on this peer, as if its message arrived. RPCs the body calls in turn are
        // recorded as usual. This manager is the Singleton for the duration, so the call sees this peer.
        public void Deliver(NetworkBehaviour behaviour, string method, params object[] args)
        {
            MethodInfo info = FindRpc(behaviour.GetType(), method, args);
            NetworkManager previous = Singleton;
            Singleton = this;
            deliveringBehaviour = behaviour;
            deliveringMethod = method;
            try
            {
                info.Invoke(behaviour, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // Let test failures show the body's own exception.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            finally
            {
                deliveringBehaviour = null;
                deliveringMethod = null;
                Singleton = previous;
            }
        }

        private static MethodInfo FindRpc(Type type, string method, object[] args)
        {
            int count = args.Length;
            lock (rpcMethods)
            {
                if (rpcMethods.TryGetValue((type, method, count), out MethodInfo cached))
                {
                    return cached;
                }
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly;
                for (Type t = type; t != null; t = t.BaseType)
                {
                    foreach (MethodInfo candidate in t.GetMethods(flags))
                    {
                        if (candidate.Name == method && candidate.GetParameters().Length == count
                            && candidate.GetCustomAttribute<RpcAttribute>() != null)
                        {
                            rpcMethods[(type, method, count)] = candidate;
                            return candidate;
                        }
                    }
                }
            }
            throw new MissingMethodException(type.FullName, method + " as an [Rpc] method with " + count + " arguments");
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => !ReferenceEquals(NetworkManager.Singleton, null) && NetworkManager.Singleton.IsServer;

        public bool IsOwner => !ReferenceEquals(NetworkManager.Singleton, null)
            && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public ulong OwnerClientId { get; set; }
    }
}
