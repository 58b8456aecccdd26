// Stand-in for Photon PUN 2 / Realtime (the game's network server): one in-process room. The host side
// (stand-in only) creates or joins a room as master or not, adds and removes remote players, hands the local
// client an event as if another actor sent it, and reads what was sent (SentEvents, SentRpcs). RPCs to all
// call the named method on the view's GameObject; player and room properties are stored.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object v) ? v : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public bool IsMasterClient => Pun.PhotonNetwork.MasterClient == this;

        internal Player(int actor, string nick, bool local) { ActorNumber = actor; NickName = nick; IsLocal = local; }

        /// <summary>
        /// A key set to null is stored with a null value here, while PUN treats a null value as
        /// removing that property.
        /// </summary>
        public bool SetCustomProperties(Hashtable props)
        {
            foreach (KeyValuePair<object, object> kv in props) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }

    public class Room
    {
        public string Name { get; internal set; }
        public int MaxPlayers { get; set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public int MasterClientId { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>
        /// As with the player, a null value stays stored here instead of removing the key as in
        /// PUN.
        /// </summary>
        public bool SetCustomProperties(Hashtable props)
        {
            foreach (KeyValuePair<object, object> kv in props) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Deliver(EventData e) => EventReceived?.Invoke(e);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private int _viewId;

        public int ViewID
        {
            get => _viewId;
            set { Views.Remove(_viewId); _viewId = value; if (value != 0) Views[value] = this; }
        }
        /// <summary>The owning player; null (the room's) for scene and room objects.</summary>
        public Player Owner { get; set; }
        public int OwnerActorNr => Owner != null ? Owner.ActorNumber : 0;

        public static PhotonView Get(Component c) => c.GetComponentInParent<PhotonView>();
        public static PhotonView Find(int viewId) => Views.TryGetValue(viewId, out PhotonView v) && v != null ? v : null;

        /// <summary>Recorded; targets that include this client run the method here at once.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.SentRpcs.Add((this, methodName, target, parameters));
            // AllViaServer and AllBufferedViaServer run on the sender at once here; in PUN those
            // reach the sender only after the server relays them back.
            bool local = target == RpcTarget.All || target == RpcTarget.AllBuffered || target == RpcTarget.AllViaServer
                || target == RpcTarget.AllBufferedViaServer || (target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient);
            if (local) Execute(methodName, parameters, PhotonNetwork.LocalPlayer);
        }

        /// <summary>Stand-in only: runs an RPC as if the given player sent it.</summary>
        public void Execute(string methodName, object[] parameters, Player sender)
        {
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
                foreach (MethodInfo m in mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Any method with this name and a fitting parameter count is called, without
                    // the [PunRPC] attribute that PUN requires, and only the first match found
                    // runs.
                    if (m.Name != methodName) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    object[] args = parameters;
                    if (ps.Length == parameters.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                        args = parameters.Concat(new object[] { new PhotonMessageInfo { Sender = sender, photonView = this } }).ToArray();
                    if (ps.Length != args.Length) continue;
                    m.Invoke(mb, args);
                    return;
                }
        }
    }

    public static class PhotonNetwork
    {
        private static int _nextActor = 2, _nextView = 1000;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Player LocalPlayer { get; private set; } = new Player(1, "Player", true);
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static Player MasterClient => InRoom && CurrentRoom.Players.TryGetValue(CurrentRoom.MasterClientId, out Player p) ? p : null;
        public static Player[] PlayerList => InRoom ? CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray() : new Player[0];
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }

        /// <summary>Stand-in only: what this client sent, oldest first.</summary>
        public static readonly List<(byte code, object content, RaiseEventOptions options, SendOptions send)> SentEvents = new List<(byte, object, RaiseEventOptions, SendOptions)>();
        public static readonly List<(PhotonView view, string method, RpcTarget target, object[] args)> SentRpcs = new List<(PhotonView, string, RpcTarget, object[])>();
        /// <summary>Stand-in only: the prefabs InstantiateRoomObject can make, by resource path.</summary>
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            SentEvents.Add((eventCode, eventContent, options, sendOptions));
            ReceiverGroup to = options?.Receivers ?? ReceiverGroup.Others;
            // When the sender is among the receivers, it gets its own event at once here; in PUN
            // it arrives later, relayed by the server.
            if (to == ReceiverGroup.All || (to == ReceiverGroup.MasterClient && IsMasterClient))
                NetworkingClient.Deliver(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            return true;
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!IsMasterClient || !Prefabs.TryGetValue(prefabName, out GameObject prefab)) return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            foreach (PhotonView v in go.GetComponentsInChildren<PhotonView>(true)) { v.ViewID = _nextView++; v.Owner = null; }
            return go;
        }

        /// <summary>
        /// This only destroys the local object; PUN's Destroy also removes it on the other clients
        /// and refuses objects this client may not destroy.
        /// </summary>
        public static void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);

        // ---------------- the host's side (stand-in only) ----------------
        public static Room CreateRoom(string name, int maxPlayers, bool asMaster = true)
        {
            CurrentRoom = new Room { Name = name, MaxPlayers = maxPlayers };
            CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            CurrentRoom.MasterClientId = LocalPlayer.ActorNumber;
            if (!asMaster) CurrentRoom.MasterClientId = AddRemotePlayer("Host").ActorNumber;
            return CurrentRoom;
        }

        public static Player AddRemotePlayer(string nick)
        {
            var p = new Player(_nextActor++, nick, false);
            CurrentRoom.Players[p.ActorNumber] = p;
            return p;
        }

        public static void RemovePlayer(Player p) => CurrentRoom?.Players.Remove(p.ActorNumber);

        /// <summary>
        /// This leaves at once and sends no callbacks; in PUN leaving is asynchronous and is
        /// reported through OnLeftRoom.
        /// </summary>
        public static void LeaveRoom() { CurrentRoom = null; }

        public static int AllocateViewID() => _nextView++;

        public static void ReceiveEvent(byte code, object content, Player sender) =>
            NetworkingClient.Deliver(new EventData { Code = code, CustomData = content, Sender = sender.ActorNumber });
    }
}
