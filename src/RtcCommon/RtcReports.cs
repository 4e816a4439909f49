using System.Text.Json;
using Velletra.Base.Net;

namespace Velletra.RtcCommon
{
    /// <summary>
    /// What admits the local user to a call: the channel and the call server's token for it.
    /// </summary>
    public class RtcAccessInfo : IBinaryStreamSerializable
    {
        public string Channel;
        public string Token;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(Channel);
            writer.Write(Token);
        }

        public void Read(IBinaryReader reader)
        {
            Channel = reader.ReadString();
            Token = reader.ReadString();
        }
    }

    public class LocalUserReportInfo
    {
        public float Volume;
        public RtcInputSource CurrentInput;
        public RtcOutputSink CurrentOutput;
        public RtcInputSource CurrentVideoInput;
    }

    public class RemoteUserReportInfo
    {
        public string ConnectionId;
        public RtcConnectionStatus Status;
        public float Volume;
        public RtcConnectionMethod Method;
        public long SentBytes;
        public long ReceivedBytes;
        public float LiveTimeSeconds;
    }

    /// <summary>
    /// A named volume and its level, carried as JSON.
    /// </summary>
    public class RtcVolumeDefinition
    {
        public string Name { get; set; }
        public float Volume { get; set; }

        public string ToJson()
        {
            return JsonSerializer.Serialize(this);
        }

        public static RtcVolumeDefinition ParseJson(string json)
        {
            return JsonSerializer.Deserialize<RtcVolumeDefinition>(json);
        }
    }
}
