/*
 * Three request and reply pairs that list the available audio inputs, audio outputs and video
 * inputs. Each request has no fields of its own, and each reply is one list moved through
 * BinaryStreamHelpers.WriteList and ReadList. Video inputs use the same RtcInputSource type as
 * audio inputs, so those two replies differ only by class.
 */
using Velletra.Base.Net;
using Velletra.Base.Serialization;
using Velletra.RtcCommon;
using System.Collections.Generic;

namespace Velletra.SystemProxy
{
    public class CRequestAudioSources : ZeroLengthBinaryStreamSerializable { }
    public class SAvailableAudioSources : IBinaryStreamSerializable
    {
        /// <summary>
        /// Starts as an empty list, so a reply built without entries still has a list to write;
        /// Read replaces it with whatever ReadList puts out.
        /// </summary>
        public List<RtcInputSource> sources = new List<RtcInputSource>();
        
        public void Write(IBinaryWriter writer)
        {
            BinaryStreamHelpers.WriteList(sources, writer);
        }

        public void Read(IBinaryReader reader)
        {
            BinaryStreamHelpers.ReadList(out sources, reader);
        }
    }

    public class CRequestAudioSinks : ZeroLengthBinaryStreamSerializable { }
    public class SAvailableAudioSinks : IBinaryStreamSerializable
    {
        public List<RtcOutputSink> sinks = new List<RtcOutputSink>();
        
        public void Write(IBinaryWriter writer)
        {
            BinaryStreamHelpers.WriteList(sinks, writer);
        }

        public void Read(IBinaryReader reader)
        {
            BinaryStreamHelpers.ReadList(out sinks, reader);
        }
    }

    public class CRequestVideoSources : ZeroLengthBinaryStreamSerializable { }
    public class SAvailableVideoSources : IBinaryStreamSerializable
    {
        public List<RtcInputSource> sources = new List<RtcInputSource>();
        
        public void Write(IBinaryWriter writer)
        {
            BinaryStreamHelpers.WriteList(sources, writer);
        }

        public void Read(IBinaryReader reader)
        {
            BinaryStreamHelpers.ReadList(out sources, reader);
        }
    }
}
