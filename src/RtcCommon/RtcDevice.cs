using System.Text.Json;
using Velletra.Base.Net;

namespace Velletra.RtcCommon
{
    /// <summary>
    /// A media device, named by the engine's id and shown by its name. On the wire it travels
    /// as its fields or as JSON; an empty or null JSON string is no device.
    /// </summary>
    public abstract class RtcDevice<T> : IBinaryStreamSerializable where T : RtcDevice<T>
    {
        public string Id { get; set; }
        public string Name { get; set; }

        public string ToJson()
        {
            return JsonSerializer.Serialize((T)this);
        }

        public static T Parse(string json)
        {
            return JsonSerializer.Deserialize<T>(json);
        }

        public static T FromJson(string json)
        {
            return string.IsNullOrEmpty(json) ? null : Parse(json);
        }

        public void Write(IBinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(Name);
        }

        public void Read(IBinaryReader reader)
        {
            Id = reader.ReadString();
            Name = reader.ReadString();
        }
    }

    public class RtcInputSource : RtcDevice<RtcInputSource>
    {
    }

    public class RtcOutputSink : RtcDevice<RtcOutputSink>
    {
    }
}
