// Stand-in for Photon PUN (Photon.Pun): PhotonNetwork in offline mode (one room, the local player
// as actor 1 and master), instantiation through the prefab pool with view ids, PhotonView
// ownership, and RPCs run here at once on the view's [PunRPC] methods.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    // Prefabs registered by name in ResourceCache. Register inactive ones: PhotonNetwork gives the
    // copy its view ids and then activates it, so Awake sees them.
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out var prefab) || !prefab)
            {
                Debug.LogError("DefaultPool failed to load \"" + prefabId + "\": it is not in ResourceCache");
                return null;
            }
            return UnityEngine.Object.Instantiate(prefab, position, rotation);
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    public static class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;
        static bool offline;
        static readonly Dictionary<int, int> lastViewId = new Dictionary<int, int>();

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        public static bool OfflineMode
        {
            get => offline;
            set
            {
                if (value == offline) return;
                if (!value) LeaveRoom();
                offline = value;
            }
        }

        public static bool InRoom => NetworkingClient.InRoom;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static Player LocalPlayer { [MethodImpl(MethodImplOptions.NoInlining)] get => NetworkingClient.LocalPlayer; }
        // Offline, this client is always the master.
        public static bool IsMasterClient
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => OfflineMode || InRoom && LocalPlayer != null && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        }

        public static void AddCallbackTarget(object target) => NetworkingClient.AddCallbackTarget(target);
        public static void RemoveCallbackTarget(object target) => NetworkingClient.RemoveCallbackTarget(target);

        // Offline only: a room holding the local player as actor 1, its master.
        public static bool CreateRoom(string roomName = null)
        {
            if (InRoom) { Debug.LogError("CreateRoom failed: already in a room"); return false; }
            if (!OfflineMode) { Debug.LogError("CreateRoom failed: not connected (only offline mode is served)"); return false; }
            var room = new Room(roomName ?? "offline room") { MasterClientId = 1 };
            var me = LocalPlayer;
            me.ActorNumber = 1;
            room.StorePlayer(me);
            lastViewId.Clear();
            NetworkingClient.CurrentRoom = room;
            return true;
        }

        public static bool LeaveRoom(bool becomeInactive = true)
        {
            var room = CurrentRoom;
            if (room == null) return false;
            foreach (var p in room.Players.Values.ToList()) room.RemovePlayer(p);
            NetworkingClient.CurrentRoom = null;
            LocalPlayer.ActorNumber = -1;
            return true;
        }

        // The next free view id of an actor (0 for room objects): actor * MAX_VIEW_IDS + n.
        public static int AllocateViewID(int ownerId)
        {
            var inUse = new HashSet<int>(UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None).Select(v => v.ViewID));
            lastViewId.TryGetValue(ownerId, out var n);
            int id;
            do id = ownerId * MAX_VIEW_IDS + ++n; while (inUse.Contains(id));
            lastViewId[ownerId] = n;
            return id;
        }

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => Spawn(prefabName, position, rotation, LocalPlayer.ActorNumber);

        // The game's room-item spawn: a room object; the flag changes nothing here.
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool flag)
            => Spawn(prefabName, position, rotation, 0);

        static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, int actor)
        {
            if (!InRoom) { Debug.LogError("PhotonNetwork.Instantiate of " + prefabName + " needs a room"); return null; }
            var go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (!go) return null;
            foreach (var v in go.GetComponentsInChildren<PhotonView>(true)) v.ViewID = AllocateViewID(actor);
            if (!go.activeSelf) go.SetActive(true);
            return go;
        }

        public static void Destroy(GameObject targetGo) { if (targetGo) PrefabPool.Destroy(targetGo); }
    }

    public class PhotonView : MonoBehaviour
    {
        int viewId;

        // Setting the id makes its creator (id / MAX_VIEW_IDS, 0 for room objects) the owner.
        public int ViewID
        {
            get => viewId;
            set { viewId = value; OwnerActorNr = value / PhotonNetwork.MAX_VIEW_IDS; }
        }
        public int OwnerActorNr { get; private set; }
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
        // A room object (owner 0) is controlled by the master client.
        public Player Controller => OwnerActorNr != 0 ? Owner : PhotonNetwork.CurrentRoom?.GetPlayer(PhotonNetwork.CurrentRoom.MasterClientId);
        public bool AmOwner => PhotonNetwork.LocalPlayer != null && OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
        // Asked of the local player at the time of the call.
        public bool IsMine
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : AmOwner;
        }

        public static PhotonView Find(int viewID) => viewID == 0 ? null
            : FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(v => v.ViewID == viewID);

        static readonly Dictionary<(Type, string), MethodInfo[]> rpcs = new Dictionary<(Type, string), MethodInfo[]>();

        // Everyone is on this machine: the call runs at once on each MonoBehaviour of this object
        // with a [PunRPC] method of that name taking these arguments; "Others" reaches nobody.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) return;
            parameters = parameters ?? new object[] { null };
            bool found = false;
            foreach (var mb in GetComponents<MonoBehaviour>())
            {
                var m = RpcMethods(mb.GetType(), methodName).FirstOrDefault(x => Fits(x, parameters));
                if (m == null) continue;
                found = true;
                try { m.Invoke(mb, parameters); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
            if (!found) Debug.LogError("PhotonView " + ViewID + " on " + name + " has no [PunRPC] method " + methodName + " taking " + parameters.Length + " arguments");
        }

        static MethodInfo[] RpcMethods(Type t, string methodName)
        {
            if (rpcs.TryGetValue((t, methodName), out var ms)) return ms;
            var list = new List<MethodInfo>();
            for (var k = t; k != null && k != typeof(MonoBehaviour); k = k.BaseType)
                list.AddRange(k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == methodName && m.IsDefined(typeof(PunRPC), true)));
            return rpcs[(t, methodName)] = list.ToArray();
        }

        static bool Fits(MethodInfo m, object[] args)
        {
            var ps = m.GetParameters();
            if (ps.Length != args.Length) return false;
            for (int i = 0; i < ps.Length; i++)
                if (args[i] == null ? ps[i].ParameterType.IsValueType : !ps[i].ParameterType.IsInstanceOfType(args[i])) return false;
            return true;
        }
    }
}
