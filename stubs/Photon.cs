// Stand-ins for Photon (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon) and REPOLib's
// networking (REPOLib.Modules), which cannot run here: no server, no second machine. The host's
// part sets the room's state, sees each event that is raised, and delivers the events of the
// other players. Only what EnemyReport, the example and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object> { }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; }
        public Hashtable CustomProperties { get; set; } = new();
        public Player(int actor_number, string nick_name)
        {
            ActorNumber = actor_number;
            NickName = nick_name;
        }
    }

    public class Room
    {
        public Dictionary<int, Player> Players { get; } = new();
        /// <summary>
        /// find_master is ignored: in Photon, asking for id 0 with it set returns the master
        /// client, but here that gives null unless a player with actor number 0 is in the room.
        /// </summary>
        public Player GetPlayer(int id, bool find_master = false) => Players.TryGetValue(id, out Player player) ? player : null;
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public int[] TargetActors;
        public ReceiverGroup Receivers;
    }
}

namespace Photon.Pun
{
    public struct PhotonMessageInfo
    {
        public int SentServerTimestamp { get; }
        public PhotonMessageInfo(int sent_server_timestamp) => SentServerTimestamp = sent_server_timestamp;
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;
        public static PhotonView Find(int view_id) => EngineLoop.objects.Select(o => o.GetComponent<PhotonView>()).FirstOrDefault(view => view != null && view.ViewID == view_id);
    }

    public class DefaultPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new();
    }

    public static class PhotonNetwork
    {
        public static Room CurrentRoom { get; set; }
        public static Player LocalPlayer { get; set; }
        public static Player MasterClient { get; set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => LocalPlayer != null && LocalPlayer == MasterClient;
        /// <summary>Milliseconds, counted with the frame loop.</summary>
        public static int ServerTimestamp => (int)Math.Round(Time.unscaledTime * 1000);

        /// <summary>The host's part sees each raised event here, and answers whether it was sent.</summary>
        public static Func<byte, object, RaiseEventOptions, bool> EventRaised;
        public static event Action<EventData> EventReceived;

        /// <summary>
        /// send_options is ignored, and the sender never gets its own event, even with
        /// ReceiverGroup.All, which in Photon delivers to the sender as well.
        /// </summary>
        public static bool RaiseEvent(byte event_code, object content, RaiseEventOptions options, SendOptions send_options) => InRoom && (EventRaised?.Invoke(event_code, content, options) ?? true);

        /// <summary>The host's part hands the local player an event that another player raised.</summary>
        public static void DeliverEvent(EventData data) => EventReceived?.Invoke(data);

        public static bool SetPlayerCustomProperties(Hashtable properties)
        {
            if (LocalPlayer == null) return false;
            // A null value is stored under its key here, where Photon removes the key.
            foreach (KeyValuePair<object, object> pair in properties) LocalPlayer.CustomProperties[pair.Key] = pair.Value;
            return true;
        }

        public static void Reset()
        {
            CurrentRoom = null;
            LocalPlayer = MasterClient = null;
            EventRaised = null;
        }
    }
}

namespace REPOLib.Modules
{
    public class NetworkedEvent
    {
        static readonly List<NetworkedEvent> events = new();
        public string Name { get; }
        public byte EventCode { get; }
        readonly Action<EventData> handler;

        static NetworkedEvent() => PhotonNetwork.EventReceived += data =>
        {
            foreach (NetworkedEvent networked in events.Where(networked => networked.EventCode == data.Code).ToList()) networked.handler(data);
        };

        /// <summary>Each event takes the lowest free code from 3 to 199.</summary>
        public NetworkedEvent(string name, Action<EventData> handler)
        {
            Name = name;
            this.handler = handler;
            EventCode = Enumerable.Range(3, 197).Select(code => (byte)code).FirstOrDefault(code => events.All(networked => networked.EventCode != code));
            events.Add(this);
        }

        internal static void Reset() => events.Clear();
    }

    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseOthers = new() { Receivers = ReceiverGroup.Others };
    }

    public static class NetworkPrefabs
    {
        static readonly Dictionary<string, GameObject> prefabs = new();
        public static IReadOnlyDictionary<string, GameObject> Prefabs => prefabs;
        public static void RegisterNetworkPrefab(string prefab_id, GameObject prefab) => prefabs[prefab_id] = prefab;
        internal static void Reset() => prefabs.Clear();
    }
}
