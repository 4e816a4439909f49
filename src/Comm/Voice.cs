using System;
using Velletra.Base.Net;

namespace Velletra.Comm
{
    /// <summary>
    /// How the recogniser listens: not at all, to every phrase, or for the added keywords.
    /// </summary>
    public enum VoiceMode
    {
        Off,
        Dictation,
        Keywords
    }

    /// <summary>
    /// One recognition: the mode it was heard in and the text (the phrase, or the keyword).
    /// </summary>
    public class VoiceResult : IBinaryStreamSerializable
    {
        public VoiceMode Mode;
        public string Text;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(Mode);
            writer.Write(Text);
        }

        public void Read(IBinaryReader reader)
        {
            Mode = reader.Read<VoiceMode>();
            Text = reader.ReadString();
        }
    }

    public interface IVoiceController
    {
        event Action<VoiceResult> responseAction;
        void ChangeModes(VoiceMode mode);
        void AddKeyword(string newKeyword);
    }
}
