// Stand-in for Photon's realtime layer (Photon.Realtime: Player, Room, LoadBalancingClient,
// IInRoomCallbacks) and ExitGames.Client.Photon.Hashtable. Only an offline room is served.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        protected internal Player(string nickName, int actorNumber, bool isLocal)
        {
            NickName = nickName;
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        internal Room room;
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public string UserId { get; internal set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => room != null && room.MasterClientId == ActorNumber;

        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }

    public class Room
    {
        internal Room(string name) { Name = name; }

        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public int MasterClientId { get; internal set; }

        public Player GetPlayer(int id) => Players.TryGetValue(id, out var p) ? p : null;

        public virtual bool AddPlayer(Player player)
        {
            if (Players.ContainsKey(player.ActorNumber)) return false;
            StorePlayer(player);
            return true;
        }

        public virtual Player StorePlayer(Player player)
        {
            Players[player.ActorNumber] = player;
            player.room = this;
            return player;
        }

        protected internal virtual void RemovePlayer(Player player)
        {
            if (GetPlayer(player.ActorNumber) == player) Players.Remove(player.ActorNumber);
            if (player.room == this) player.room = null;
        }
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public class LoadBalancingClient
    {
        internal readonly List<IInRoomCallbacks> InRoomCallbackTargets = new List<IInRoomCallbacks>();

        public LoadBalancingClient() { LocalPlayer = new Player("", -1, true); }

        public Player LocalPlayer { get; private set; }
        public Room CurrentRoom { get; internal set; }
        public bool InRoom => CurrentRoom != null;

        /// <summary>
        /// Only a target implementing IInRoomCallbacks is kept, and nothing in this stub ever calls
        /// it; Photon registers the target for each callback interface it implements and calls it
        /// as the matching events arrive.
        /// </summary>
        public void AddCallbackTarget(object target)
        {
            if (target is IInRoomCallbacks r && !InRoomCallbackTargets.Contains(r)) InRoomCallbackTargets.Add(r);
        }

        public void RemoveCallbackTarget(object target)
        {
            if (target is IInRoomCallbacks r) InRoomCallbackTargets.Remove(r);
        }
    }
}
