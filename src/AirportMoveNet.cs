/*
 * Receives this mod's Photon events and keeps the shared loop clock in step across the room. An
 * event must carry AirportMoveRuntime.EventCode and a payload whose first element matches
 * AirportMoveRuntime.Magic and whose second names the kind: a clock message holds the epoch at
 * index 3, a request asks the host to resend it, and button or seq messages hold a target id at
 * index 2. The master client republishes the epoch when a player joins, when a guest asks, or when
 * it becomes host.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace telvedex.Airport_Remixed
{
    internal sealed class AirportMoveNet : MonoBehaviour, IOnEventCallback, IInRoomCallbacks
    {
        // Callbacks register/unregister by enabled-ness.
        private void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
        }

        private void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        public void OnEvent(EventData photonEvent)
        {
            if (photonEvent == null || photonEvent.Code != AirportMoveRuntime.EventCode)
            {
                return;
            }

            object[] payload = photonEvent.CustomData as object[];
            if (payload == null || payload.Length < 2)
            {
                return;
            }

            // Events with the right code but another payload tag are ignored.
            if (!string.Equals(payload[0] as string, AirportMoveRuntime.Magic, System.StringComparison.Ordinal))
            {
                return;
            }

            string kind = payload[1] as string;
            if (string.Equals(kind, AirportFunctionLoop.ClockKind, System.StringComparison.Ordinal))
            {
                // The epoch may arrive as double or float.
                if (payload.Length < 4)
                {
                    return;
                }

                double epoch;
                // Any other type drops the message and leaves the current epoch untouched.
                if (payload[3] is double)
                {
                    epoch = (double)payload[3];
                }
                else if (payload[3] is float)
                {
                    epoch = (float)payload[3];
                }
                else
                {
                    return;
                }

                AirportMoveRuntime.ApplyLoopClock(epoch);
                return;
            }

            if (string.Equals(kind, AirportFunctionLoop.RequestKind, System.StringComparison.Ordinal))
            {
                // Only the master client answers, and only once it has an epoch, so a request
                // reaching a host with no clock goes unanswered.
                if (PhotonNetwork.IsMasterClient && AirportFunctionLoop.HasEpoch)
                {
                    AirportMoveRuntime.BroadcastLoopClock();
                }

                return;
            }

            // Button and seq messages need a target id at index 2; any other kind reaches neither
            // branch and does nothing.
            if (payload.Length < 3)
            {
                return;
            }

            string target = payload[2] as string;
            if (string.Equals(kind, "button", System.StringComparison.Ordinal))
            {
                AirportMoveRuntime.RunButton(target, false);
            }
            else if (string.Equals(kind, "seq", System.StringComparison.Ordinal))
            {
                AirportMoveRuntime.RunSeqId(target);
            }
        }

        // Late join: tell the newcomer where the loop timeline is.
        public void OnPlayerEnteredRoom(Player newPlayer)
        {
            if (PhotonNetwork.IsMasterClient && AirportFunctionLoop.HasEpoch)
            {
                AirportMoveRuntime.BroadcastLoopClock();
            }
        }

        public void OnPlayerLeftRoom(Player otherPlayer)
        {
        }

        public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
        }

        public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
        }

        public void OnMasterClientSwitched(Player newMasterClient)
        {
            // Promoted host owns the loop clock; republish it.
            if (PhotonNetwork.IsMasterClient && AirportFunctionLoop.HasEpoch)
            {
                AirportMoveRuntime.BroadcastLoopClock();
            }
        }
    }
}
