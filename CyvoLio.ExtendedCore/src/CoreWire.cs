/*
 * JSON message types and a sender for named Netcode messages. CoreChannel ties a module to its
 * host-request and server-event callbacks and passes outgoing messages to CorePlugin. CoreMessage
 * is the shared payload and CoreEnvelope wraps it with routing fields. Both are serialized with
 * Unity's JsonUtility.
 */
using System;
namespace CyvoLio.ExtendedCore;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

/// <summary>Small validated JSON framing used by extracted gameplay mods.</summary>
public static class CoreWire
{
    public const int MaxCharacters=18000;public const int MaxReceiveBytes=65536;
    public static void Send(NetworkManager network,string channel,ulong target,string json)
    {
        // Strings that are null or longer than 18000 characters, or a network that is not
        // listening, are dropped without any report.
        if(!network||!network.IsListening||json==null||json.Length>MaxCharacters)return;
        using FastBufferWriter writer=new(FastBufferWriter.GetWriteSize(json),Allocator.Temp);writer.WriteValueSafe(json,false);
        // Fragmented delivery allows payloads larger than one packet, and sequencing keeps them in
        // send order.
        network.CustomMessagingManager.SendNamedMessage(channel,target,writer,NetworkDelivery.ReliableFragmentedSequenced);
    }
}
/// <summary>
/// player and other default to -1 so an unset index cannot be read as player 0.
/// </summary>
[Serializable] public sealed class CoreMessage {public string kind;public int player=-1,other=-1;public ulong objectId,target;public bool active,hasContact;public float number;public Vector3 position,velocity;public string text;}
[Serializable] internal sealed class CoreEnvelope{public string operation,module,session,manifest;public int epoch,sequence;public bool active;public CoreMessage message;}
public sealed class CoreChannel
{
    internal string Module;internal Action<CoreMessage> HostRequest,ServerEvent;internal bool RequiresRace;
    internal CoreChannel(string module,Action<CoreMessage> request,Action<CoreMessage> receive,bool requiresRace){Module=module;HostRequest=request;ServerEvent=receive;RequiresRace=requiresRace;}
    /// <summary>
    /// Request and Broadcast do nothing until the plugin instance exists.
    /// </summary>
    public void Request(CoreMessage message){if(CorePlugin.Instance)CorePlugin.Instance.Request(this,message);}
    public void Broadcast(CoreMessage message){if(CorePlugin.Instance)CorePlugin.Instance.Broadcast(this,message);}
}
internal static class CoreJsonCodec
{
    /// <summary>
    /// JsonUtility only writes public fields of [Serializable] types, which is why the message
    /// classes use plain fields.
    /// </summary>
    internal static string Serialize(object value)=>JsonUtility.ToJson(value);
    internal static object Deserialize(string json,Type type)=>JsonUtility.FromJson(json,type);
}
