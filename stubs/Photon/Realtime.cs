// Stand-in for the network service's client types (Photon.Realtime and ExitGames.Client.Photon):
// Player, the callback interfaces, RaiseEventOptions, ReceiverGroup, Hashtable, EventData and
// SendOptions. Plain data; the room itself lives in Photon.Pun.PhotonNetwork / PhotonHost.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Reading a key that is not present throws KeyNotFoundException in this stub, as a plain
    /// Dictionary does, unlike Photon's Hashtable, whose indexer gives null for a missing key.
    /// </summary>
    public class Hashtable : Dictionary<object, object>
    {
    }

    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };

        public bool Reliability;
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actorNumber, bool isLocal)
        {
            ActorNumber = actorNumber;
            IsLocal = isLocal;
            NickName = "Player " + actorNumber;
        }

        public int ActorNumber { get; private set; }
        public bool IsLocal { get; private set; }
        public string NickName { get; set; }

        public bool IsMasterClient
        {
            get { return PhotonNetwork.MasterClient == this; }
        }

        public override string ToString()
        {
            return "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
        }
    }

    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }
}
