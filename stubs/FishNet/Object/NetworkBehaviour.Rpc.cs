// Stand-in for FishNet's generated-code plumbing on FishNet.Object.NetworkBehaviour (FishNet runtime): RPC registration and
// sending, the NetworkInitialize___ hooks that set up SyncTypes, and the DataOrderType/RPC delegate types that code uses.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using FishNet.Connection;
using FishNet.Object.Delegating;
using FishNet.Object.Synchronizing.Internal;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Transporting
{
    public enum DataOrderType : byte { Default, Last }
}

namespace FishNet.Object.Delegating
{
    public delegate void ServerRpcDelegate(PooledReader reader, Channel channel, NetworkConnection sender);
    public delegate void ClientRpcDelegate(PooledReader reader, Channel channel);
}

namespace FishNet.Object
{
    public abstract partial class NetworkBehaviour
    {
        private enum RpcKind { Server, Target, Observers }

        // Per instance; _rpcOwner tells a clone that copied these fields from its original to start its own.
        [NonSerialized] private Dictionary<(RpcKind, uint), Delegate> _rpcs;
        [NonSerialized] private NetworkBehaviour _rpcOwner;

        private Dictionary<(RpcKind, uint), Delegate> Rpcs
        {
            get
            {
                if (!ReferenceEquals(_rpcOwner, this)) { _rpcs = new Dictionary<(RpcKind, uint), Delegate>(); _rpcOwner = this; }
                return _rpcs;
            }
        }

        public void RegisterServerRpc(uint hash, ServerRpcDelegate del) => Rpcs[(RpcKind.Server, hash)] = del;
        public void RegisterTargetRpc(uint hash, ClientRpcDelegate del) => Rpcs[(RpcKind.Target, hash)] = del;
        public void RegisterObserversRpc(uint hash, ClientRpcDelegate del) => Rpcs[(RpcKind.Observers, hash)] = del;

        // FishNet's code generator calls Early and Late at the start of Awake (NetworkObject calls NetworkInitializeIfDisabled
        // for a behaviour whose Awake has not run); here the Unity stand-in's Awake hook does, whatever Awake the game declares.
        // Early binds the behaviour's SyncVar/SyncList/SyncDictionary fields to it (their callbacks need its server/client state).
        internal override void OnStandInAwake()
        {
            base.OnStandInAwake();
            try
            {
                NetworkInitialize___Early();
                NetworkInitialize___Late();
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        public virtual void NetworkInitialize___Early() => BindSyncTypes();
        public virtual void NetworkInitialize___Late() { }
        public virtual void NetworkInitializeIfDisabled()
        {
            NetworkInitialize___Early();
            NetworkInitialize___Late();
        }

        public bool OwnerMatches(NetworkConnection conn) => Equals(Owner, conn);

        // One process: the server's copy and each client's copy of the object are this same object, so sending
        // an RPC queues the written bytes, read on delivery through the reader registered under the hash.
        public void SendServerRpc(uint hash, PooledWriter methodWriter, Channel channel, DataOrderType orderType)
        {
            Delegate del = FindRpc(RpcKind.Server, hash);
            if (del == null) return;
            NetworkConnection caller = ServerRpcCaller(this, false);
            Deliver(methodWriter, reader => ((ServerRpcDelegate)del)(reader, channel, caller));
        }

        public void SendTargetRpc(uint hash, PooledWriter methodWriter, Channel channel, DataOrderType orderType, NetworkConnection target, bool excludeServer, bool excludeOwner)
        {
            if (target == null)
            {
                LogRpcWarning($"Action cannot be completed as no Target is specified (TargetRpc {hash} on {GetType().Name}).");
                return;
            }
            Delegate del = FindRpc(RpcKind.Target, hash);
            if (del == null) return;
            Deliver(methodWriter, reader => ((ClientRpcDelegate)del)(reader, channel), target);
        }

        public void SendObserversRpc(uint hash, PooledWriter methodWriter, Channel channel, DataOrderType orderType, bool bufferLast, bool excludeServer, bool excludeOwner)
        {
            Delegate del = FindRpc(RpcKind.Observers, hash);
            if (del == null) return;
            Deliver(methodWriter, reader => ((ClientRpcDelegate)del)(reader, channel));
        }

        private void Deliver(PooledWriter methodWriter, Action<PooledReader> invoke, NetworkConnection acting = null)
        {
            byte[] data = methodWriter.GetArraySegment().ToArray();
            Queue(this, acting, () =>
            {
                PooledReader reader = ReaderPool.Retrieve(data, NetworkManager);
                try { invoke(reader); }
                finally { reader.Store(); }
            });
        }

        // Sent RPCs, in the order sent; the network delivers them on its next tick (TimeManager), never inside the call.
        private static readonly Queue<(NetworkBehaviour behaviour, NetworkConnection acting, Action run)> Sent = new Queue<(NetworkBehaviour, NetworkConnection, Action)>();
        private static NetworkBehaviour _deliveringBehaviour;
        private static MethodBase _deliveringMethod;

        private static void Queue(NetworkBehaviour behaviour, NetworkConnection acting, Action run)
        {
            lock (Sent) Sent.Enqueue((behaviour, acting ?? behaviour.ClientManager?.Connection, run));
        }

        // Inserted by CodeGen at the top of each [ServerRpc], [TargetRpc] and [ObserversRpc] method: a call is sent (queued with its
        // arguments) and the method returns at once; when the queued call is delivered the method runs again and this lets its body run.
        // A TargetRpc's body runs with its target as the acting client, the others with the client that was acting when sent.
        public static bool RpcSent(NetworkBehaviour behaviour, MethodBase method, object[] args, NetworkConnection target)
        {
            if (ReferenceEquals(_deliveringBehaviour, behaviour) && _deliveringMethod == method)
            {
                _deliveringBehaviour = null; _deliveringMethod = null;
                return false;
            }
            if (behaviour.NetworkManager == null || behaviour.NetworkManager.IsOffline)
            {
                Debug.LogWarning($"Cannot send {method.Name} because the network is not active.");
                return true;
            }
            Queue(behaviour, target, () =>
            {
                _deliveringBehaviour = behaviour; _deliveringMethod = method;
                try { method.Invoke(behaviour, args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                finally { _deliveringBehaviour = null; _deliveringMethod = null; }
            });
            return true;
        }

        // What was sent before this tick arrives now; what its handlers send arrives on a later tick. Calls on destroyed objects are dropped.
        internal static void DeliverSent(FishNet.Managing.NetworkManager manager)
        {
            int count;
            lock (Sent) count = Sent.Count;
            for (int i = 0; i < count; i++)
            {
                (NetworkBehaviour behaviour, NetworkConnection acting, Action run) call;
                lock (Sent) call = Sent.Dequeue();
                if (call.behaviour == null) continue;
                NetworkConnection previous = manager.ClientManager.Connection;
                manager.ClientManager.SetActingClient(call.acting);
                try { Run(call.run); }
                finally { manager.ClientManager.SetActingClient(previous); }
            }
        }

        private static void Run(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static void ClearSent() { lock (Sent) Sent.Clear(); }

        private Delegate FindRpc(RpcKind kind, uint hash)
        {
            if (Rpcs.TryGetValue((kind, hash), out Delegate del)) return del;
            // src's pasted generated code has no registration calls: find the RpcReader___ that pairs with the
            // RpcWriter___ sending this hash (the constant it passes to Send*Rpc) and register it.
            if (DecompiledReaders(GetType()).TryGetValue((kind, hash), out MethodInfo reader))
            {
                del = reader.CreateDelegate(kind == RpcKind.Server ? typeof(ServerRpcDelegate) : typeof(ClientRpcDelegate), this);
                Rpcs[(kind, hash)] = del;
                return del;
            }
            LogRpcWarning($"{kind}Rpc not found for hash {hash} on {GetType().Name}. Remainder of packet may become corrupt.");
            return null;
        }

        private void LogRpcWarning(string message)
        {
            if (NetworkManager != null) NetworkManager.LogWarning(message);
            else Debug.LogWarning(message);
        }

        private static readonly ConcurrentDictionary<Type, Dictionary<(RpcKind, uint), MethodInfo>> DecompiledRpcs = new ConcurrentDictionary<Type, Dictionary<(RpcKind, uint), MethodInfo>>();

        private static Dictionary<(RpcKind, uint), MethodInfo> DecompiledReaders(Type type) => DecompiledRpcs.GetOrAdd(type, t =>
        {
            Dictionary<(RpcKind, uint), MethodInfo> found = new Dictionary<(RpcKind, uint), MethodInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type x = t; x != null && x != typeof(NetworkBehaviour); x = x.BaseType)
                foreach (MethodInfo writer in x.GetMethods(flags).Where(m => m.Name.StartsWith("RpcWriter___")))
                {
                    MethodInfo reader = x.GetMethod("RpcReader___" + writer.Name.Substring("RpcWriter___".Length), flags);
                    if (reader == null) continue;
                    foreach ((RpcKind kind, uint hash) in SentHashes(writer)) found.TryAdd((kind, hash), reader);
                }
            return found;
        });

        // In `base.SendXRpc(hash, writer, ...)` the hash is the first constant loaded after `this`.
        private static IEnumerable<(RpcKind, uint)> SentHashes(MethodInfo writer)
        {
            var code = IlScanner.Instructions(writer);
            int lastThis = -1;
            for (int i = 0; i < code.Count; i++)
            {
                (OpCode op, int operand) = code[i];
                if (op == OpCodes.Ldarg_0) lastThis = i;
                if ((op != OpCodes.Call && op != OpCodes.Callvirt) || lastThis < 0) continue;
                MethodBase called = IlScanner.ResolveMethod(writer, operand);
                if (called?.DeclaringType != typeof(NetworkBehaviour)) continue;
                RpcKind? kind = called.Name == nameof(SendServerRpc) ? RpcKind.Server : called.Name == nameof(SendTargetRpc) ? RpcKind.Target : called.Name == nameof(SendObserversRpc) ? RpcKind.Observers : (RpcKind?)null;
                if (kind == null) continue;
                for (int j = lastThis + 1; j < i; j++)
                    if (IlScanner.Constant(code[j].op, code[j].operand) is int hash) { yield return (kind.Value, (uint)hash); break; }
            }
        }

        private static readonly ConcurrentDictionary<Type, FieldInfo[]> SyncFields = new ConcurrentDictionary<Type, FieldInfo[]>();

        private void BindSyncTypes()
        {
            FieldInfo[] fields = SyncFields.GetOrAdd(GetType(), t =>
            {
                List<FieldInfo> list = new List<FieldInfo>();
                for (Type x = t; x != null && x != typeof(NetworkBehaviour); x = x.BaseType)
                    list.AddRange(x.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => typeof(SyncBase).IsAssignableFrom(f.FieldType)));
                return list.ToArray();
            });
            foreach (FieldInfo f in fields)
            {
                if (!(f.GetValue(this) is SyncBase sync)) continue;
                if (ReferenceEquals(sync.NetworkBehaviour, this)) continue;
                // A clone whose fields were copied from its original shares the original's instance: give it its own.
                if ((object)sync.NetworkBehaviour != null) { sync = sync.CopyUnbound(); f.SetValue(this, sync); }
                sync.InitializeInstance(this);
            }
        }
    }
}
