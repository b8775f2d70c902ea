// What the game relies on from the stand-ins: coroutines that wait, destroyed objects equal to null, SyncVar changes seen by the server then
// the client, and a [ServerRpc] delivered on the next tick with its `NetworkConnection conn = null` filled in with the caller (CodeGen).
using System.Collections;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;
using Xunit;

public class StandInTests : System.IDisposable
{
    /// <summary>
    /// Each test starts and ends with an empty player loop, so coroutines, pending destroys and the
    /// clock never carry over between tests.
    /// </summary>
    public StandInTests() => PlayerLoopStandIn.Reset();
    public void Dispose() => PlayerLoopStandIn.Reset();

    // Host mode: the server and one local client in this process.
    static NetworkManager StartHost()
    {
        var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        nm.ServerManager.StartConnection();
        nm.ClientManager.StartConnection();
        return nm;
    }

    class Waiter : MonoBehaviour
    {
        public int step;
        public IEnumerator Wait(float seconds) { step = 1; yield return new WaitForSeconds(seconds); step = 2; }
    }

    [Fact]
    public void WaitForSecondsResumesAfterEnoughFramesNotBefore()
    {
        var w = new GameObject("waiter").AddComponent<Waiter>();
        w.StartCoroutine(w.Wait(1f));
        Assert.Equal(1, w.step);
        // Nine frames of 0.1 s add up to 0.9 s, short of the 1 s wait, so the coroutine must still
        // be paused.
        for (int i = 0; i < 9; i++) PlayerLoopStandIn.RunFrame(0.1f);
        Assert.Equal(1, w.step);
        PlayerLoopStandIn.RunFrame(0.1f);
        PlayerLoopStandIn.RunFrame(0.1f);
        Assert.Equal(2, w.step);
    }

    [Fact]
    public void DestroyedObjectComparesEqualToNullAfterTheFrame()
    {
        var go = new GameObject("doomed");
        var w = go.AddComponent<Waiter>();
        UnityEngine.Object.Destroy(go);
        // Destroy is deferred: until the frame runs, the object still compares unequal to null.
        Assert.True(go != null);
        PlayerLoopStandIn.RunFrame(0.02f);
        Assert.True(go == null);
        Assert.True(w == null);
        // Unity's overloaded == and bool conversion report a destroyed object as null, though the
        // C# reference itself is still non-null.
        Assert.False(go);
        Assert.NotNull((object)go);
        Assert.Null(GameObject.Find("doomed"));
    }

    class Purse : NetworkBehaviour
    {
        public readonly SyncVar<int> coins = new SyncVar<int>(0);
    }

    [Fact]
    public void SyncVarChangeIsSeenByTheServerThenTheClient()
    {
        var nm = StartHost();
        var go = new GameObject("purse");
        go.AddComponent<NetworkObject>();
        var purse = go.AddComponent<Purse>();
        nm.ServerManager.Spawn(go, nm.ClientManager.Connection);
        var seen = new List<string>();
        // The handler is added after the spawn, so only the change below is recorded. In host mode
        // it fires twice within the setter, server side first.
        purse.coins.OnChange += (prev, next, asServer) => seen.Add($"{prev}->{next} {(asServer ? "server" : "client")}");
        purse.coins.Value = 5;
        Assert.Equal(new[] { "0->5 server", "0->5 client" }, seen);
        Assert.Equal(5, purse.coins.Value);
    }

    class Shop : NetworkBehaviour
    {
        public NetworkConnection caller;
        [ServerRpc] public void Buy(NetworkConnection conn = null) => caller = conn;
    }

    [Fact]
    public void ServerRpcReceivesTheCallingClientsConnection()
    {
        var nm = StartHost();
        var go = new GameObject("shop");
        go.AddComponent<NetworkObject>();
        var shop = go.AddComponent<Shop>();
        nm.ServerManager.Spawn(go, nm.ClientManager.Connection);
        shop.Buy();
        Assert.Null(shop.caller);   // sent: it runs on the network's next tick, never inside the call
        PlayerLoopStandIn.RunFrame(0.05f);
        Assert.Same(nm.ClientManager.Connection, shop.caller);
    }
}
