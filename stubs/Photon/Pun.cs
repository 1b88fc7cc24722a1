// Stand-in for the network service's Unity layer (Photon.Pun): PhotonNetwork, PhotonView, RpcTarget,
// PunRPC, MonoBehaviourPun(Callbacks), IPunOwnershipCallbacks, and PhotonHost, the host side that plays
// the room: join as master or guest, add players, switch the master, read the outbox of raised events
// and deliver incoming ones. Offline by default; no real peers exist.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public interface IPunOwnershipCallbacks
    {
        void OnOwnershipRequest(PhotonView targetView, Player requestingPlayer);
        void OnOwnershipTransfered(PhotonView targetView, Player previousOwner);
        void OnOwnershipTransferFailed(PhotonView targetView, Player senderOfFailedRequest);
    }

    public static class PhotonNetwork
    {
        internal static readonly List<Player> Players = new List<Player>();
        internal static readonly List<object> Targets = new List<object>();
        internal static Player Local;
        internal static Player Master;
        internal static bool Joined;
        internal static double TimeOffset;

        static PhotonNetwork()
        {
            EngineHost.Resetting += PhotonHost.Reset;
        }

        public static bool InRoom
        {
            get { return Joined; }
        }

        public static bool IsMasterClient
        {
            get { return Joined && Master == Local; }
        }

        public static Player LocalPlayer
        {
            get { return Local; }
        }

        public static Player MasterClient
        {
            get { return Joined ? Master : null; }
        }

        public static Player[] PlayerList
        {
            get { return Players.ToArray(); }
        }

        // The room's shared clock: the host's clock (engine real time unless replaced) plus the
        // offset that PhotonHost.SetTime sets.
        public static double Time
        {
            get { return PhotonHost.Clock() + TimeOffset; }
        }

        public static void AddCallbackTarget(object target)
        {
            if (target != null && !Targets.Contains(target)) Targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target)
        {
            Targets.Remove(target);
        }

        // Kept in PhotonHost.Outbox for the host to read; only "All", or "MasterClient" on the master,
        // comes back to this client, as the server would echo it.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!Joined) return false;
            RaiseEventOptions options = raiseEventOptions ?? RaiseEventOptions.Default;
            PhotonHost.Outbox.Add((eventCode, eventContent, options));
            if (options.Receivers == ReceiverGroup.All || (options.Receivers == ReceiverGroup.MasterClient && IsMasterClient))
                PhotonHost.Deliver(eventCode, eventContent, Local.ActorNumber);
            return true;
        }

        internal static Player Find(int actorNumber)
        {
            foreach (Player p in Players)
                if (p.ActorNumber == actorNumber) return p;
            return null;
        }

        internal static void Notify<T>(Action<T> call)
        {
            // A snapshot, so callbacks may register or unregister while being called.
            foreach (object target in Targets.ToArray())
                if (target is T) call((T)target);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        [SerializeField] private int viewIdField;
        // 0: a room object, controlled by the master client.
        [SerializeField] private int ownerActorNr;

        public int ViewID
        {
            get { return viewIdField; }
            set { viewIdField = value; }
        }

        public int OwnerActorNr
        {
            get { return ownerActorNr; }
            set { ownerActorNr = value; }
        }

        public Player Owner
        {
            get { return PhotonNetwork.Find(ownerActorNr); }
        }

        // Offline every view is this client's; in a room, the owner's, or the master client's for a
        // room object.
        public bool IsMine
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (!PhotonNetwork.InRoom) return true;
                if (ownerActorNr == 0) return PhotonNetwork.IsMasterClient;
                return ownerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
            }
        }

        public static PhotonView Get(Component component)
        {
            return component != null ? component.GetComponentInParent<PhotonView>() : null;
        }

        public void TransferOwnership(Player newOwner)
        {
            Player previous = Owner;
            ownerActorNr = newOwner != null ? newOwner.ActorNumber : 0;
            PhotonNetwork.Notify<IPunOwnershipCallbacks>(c => c.OnOwnershipTransfered(this, previous));
        }

        // In a room the call is also kept in PhotonHost.Rpcs; it runs here when the target includes
        // this client (offline this client is everyone).
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            object[] args = parameters ?? new object[0];
            if (PhotonNetwork.InRoom) PhotonHost.Rpcs.Add((this, methodName, target, args));
            bool here = target != RpcTarget.Others && target != RpcTarget.OthersBuffered
                && (target != RpcTarget.MasterClient || !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient);
            if (here) Execute(methodName, args);
        }

        private void Execute(string methodName, object[] args)
        {
            foreach (MonoBehaviour behaviour in GetComponents<MonoBehaviour>())
            {
                for (Type t = behaviour.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name == methodName && m.IsDefined(typeof(PunRPC), true) && Fits(m.GetParameters(), args))
                        {
                            m.Invoke(behaviour, args);
                            return;
                        }
                    }
                }
            }
            throw new MissingMethodException("PhotonView " + ViewID + " on '" + gameObject.name
                + "' has no [PunRPC] method " + methodName + " taking " + args.Length + " argument(s)");
        }

        private static bool Fits(ParameterInfo[] ps, object[] args)
        {
            if (ps.Length != args.Length) return false;
            for (int i = 0; i < ps.Length; i++)
            {
                Type p = ps[i].ParameterType;
                if (args[i] == null ? p.IsValueType : !p.IsInstanceOfType(args[i])) return false;
            }
            return true;
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView _view;

        public PhotonView photonView
        {
            get
            {
                if (_view == null) _view = PhotonView.Get(this);
                return _view;
            }
        }
    }

    // Registers for room callbacks while enabled; the handlers do nothing unless overridden.
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IInRoomCallbacks
    {
        public virtual void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
        }

        public virtual void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }

    // Host side: plays the room and the other players for a run or a test.
    public static class PhotonHost
    {
        // Events this client raised while in a room, in order.
        public static readonly List<(byte code, object content, RaiseEventOptions options)> Outbox =
            new List<(byte code, object content, RaiseEventOptions options)>();

        // RPCs this client sent while in a room, in order.
        public static readonly List<(PhotonView view, string method, RpcTarget target, object[] args)> Rpcs =
            new List<(PhotonView view, string method, RpcTarget target, object[] args)>();

        private static readonly Func<double> EngineClock = () => UnityEngine.Time.realtimeSinceStartupAsDouble;
        private static Func<double> _clock = EngineClock;

        // The local clock behind PhotonNetwork.Time; null restores the engine's real time.
        public static Func<double> Clock
        {
            get { return _clock; }
            set { _clock = value ?? EngineClock; }
        }

        // Makes PhotonNetwork.Time read `time` now; it goes on advancing with the clock.
        public static void SetTime(double time)
        {
            PhotonNetwork.TimeOffset = time - _clock();
        }

        // Enters a room: as its master client (actor 1), or as a guest (actor 2) with a master (actor 1).
        public static Player JoinRoom(bool asMaster)
        {
            LeaveRoom();
            PhotonNetwork.Joined = true;
            if (asMaster)
            {
                PhotonNetwork.Local = new Player(1, true);
                PhotonNetwork.Players.Add(PhotonNetwork.Local);
                PhotonNetwork.Master = PhotonNetwork.Local;
            }
            else
            {
                PhotonNetwork.Master = new Player(1, false);
                PhotonNetwork.Local = new Player(2, true);
                PhotonNetwork.Players.Add(PhotonNetwork.Master);
                PhotonNetwork.Players.Add(PhotonNetwork.Local);
            }
            return PhotonNetwork.Local;
        }

        public static void LeaveRoom()
        {
            PhotonNetwork.Joined = false;
            PhotonNetwork.Players.Clear();
            PhotonNetwork.Local = null;
            PhotonNetwork.Master = null;
        }

        // Another player joins the room (OnPlayerEnteredRoom on every registered IInRoomCallbacks).
        public static Player AddPlayer()
        {
            RequireRoom();
            int next = 1;
            foreach (Player p in PhotonNetwork.Players) next = Math.Max(next, p.ActorNumber + 1);
            var player = new Player(next, false);
            PhotonNetwork.Players.Add(player);
            PhotonNetwork.Notify<IInRoomCallbacks>(c => c.OnPlayerEnteredRoom(player));
            return player;
        }

        // The room's master client changes (OnMasterClientSwitched on every registered IInRoomCallbacks).
        public static void SwitchMaster(Player newMaster)
        {
            RequireRoom();
            if (newMaster == null || !PhotonNetwork.Players.Contains(newMaster))
                throw new ArgumentException("The new master client must be a player in the room");
            PhotonNetwork.Master = newMaster;
            PhotonNetwork.Notify<IInRoomCallbacks>(c => c.OnMasterClientSwitched(newMaster));
        }

        // An event arrives from `senderActor` (OnEvent on every registered IOnEventCallback).
        public static void Deliver(byte code, object content, int senderActor)
        {
            var data = new EventData { Code = code, CustomData = content, Sender = senderActor };
            PhotonNetwork.Notify<IOnEventCallback>(c => c.OnEvent(data));
        }

        // Offline again, with no callbacks registered, empty outbox and the engine clock.
        public static void Reset()
        {
            LeaveRoom();
            PhotonNetwork.Targets.Clear();
            PhotonNetwork.TimeOffset = 0.0;
            Outbox.Clear();
            Rpcs.Clear();
            _clock = EngineClock;
        }

        private static void RequireRoom()
        {
            if (!PhotonNetwork.Joined) throw new InvalidOperationException("Not in a room: call PhotonHost.JoinRoom first");
        }
    }
}
