/*
 * Three voice-related messages: a voice result that hands its whole layout to VoiceResult, a mode
 * change, and a new keyword string.
 */
using Velletra.Base.Net;
using Velletra.Comm;
using System;

namespace Velletra.SystemProxy
{
    public class SVoiceResult : IBinaryStreamSerializable
    {
        public VoiceResult voiceResult;


        public void Write(IBinaryWriter writer)
        {
            // voiceResult must be assigned before Write, because its own Write is called on it
            // directly.
            voiceResult.Write(writer);
        }

        public void Read(IBinaryReader reader)
        {
            voiceResult = new VoiceResult();
            voiceResult.Read(reader);
        }
    }

    public class CChangeModes : IBinaryStreamSerializable
    {
        public VoiceMode mode;

        public void Write(IBinaryWriter writer)
        {
            // The mode is sent by name rather than by number, so renaming a VoiceMode member
            // breaks the exchange while renumbering does not. Enum.Parse in Read throws
            // ArgumentException on a name it does not know.
            writer.Write(mode.ToString());
        }

        public void Read(IBinaryReader reader)
        {
            mode = (VoiceMode)Enum.Parse(typeof(VoiceMode), reader.ReadString());
        }
    }

    public class CAddKeyword : IBinaryStreamSerializable
    {
        public string newKeyword;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(newKeyword);
        }

        public void Read(IBinaryReader reader)
        {
            newKeyword = reader.ReadString();
        }
    }
}
