/*
 * Request to open a file browser and the reply listing the chosen files. CRequestFileBrowser
 * writes an id, a title, a starting directory, a multi-select flag and a nested list of filter
 * sets, each a description plus a list of pattern strings, and ends with a window handle. Read
 * takes these back in the same order. SFileBrowserResult returns a request id, an OK or Cancel
 * result and a list of filenames.
 */
using Velletra.Base.Math;
using Velletra.Base.Net;
using Velletra.Comm.Content;
using Velletra.Base.Serialization;
using System;
using System.Collections.Generic;

namespace Velletra.SystemProxy
{
    public class CRequestFileBrowser : IBinaryStreamSerializable
    {
        /// <summary>
        /// Each new instance gets its own 8-character random id when it is constructed; Read
        /// overwrites it with the received one.
        /// </summary>
        public string requestId = Rand.RandomString(8);
        public string title = "";
        public string startingDirectory;
        public List<FileTypesSet> fileFilters = new List<FileTypesSet>();
        public bool multiSelect;
        public long windowHandle;

        public void Write(IBinaryWriter writer)
        {
            writer.Write(requestId);
            // A null title or directory is written as an empty string, so after a round trip these
            // fields read back as "" rather than null.
            writer.Write(title ?? "");
            writer.Write(startingDirectory ?? "");
            writer.Write(multiSelect);

            BinaryStreamHelpers.WriteList(fileFilters, writer, (fts, writer2) =>
            {
                writer2.Write(fts.description);
                BinaryStreamHelpers.WriteList(fts.fileFilters, writer2, (ff, w3) =>
                {
                    w3.Write(ff);
                });
            });

            writer.Write(windowHandle);
        }

        public void Read(IBinaryReader reader)
        {
            requestId = reader.ReadString();
            title = reader.ReadString();
            startingDirectory = reader.ReadString();
            multiSelect = reader.ReadBoolean();
            BinaryStreamHelpers.ReadList(out fileFilters, reader, (r) =>
            {
                var fts = new FileTypesSet();
                fts.description = reader.ReadString();
                BinaryStreamHelpers.ReadList(out fts.fileFilters, r, (r2) =>
                {
                    return r2.ReadString();
                });

                return fts;
            });
            // If ReadList leaves the list null, an empty list takes its place, so callers can
            // iterate without a null check.
            if(fileFilters == null)
            {
                fileFilters = new List<FileTypesSet>();
            }
            windowHandle = reader.ReadInt64();
        }
    }

    public class SFileBrowserResult : IBinaryStreamSerializable
    {
        public string requestId;
        public FileBrowserResultEnum result;
        public List<string> filenames = new List<string>();

        public void Write(IBinaryWriter writer)
        {
            writer.Write(requestId);
            // Result goes on the wire as an Int32: OK is 0 and Cancel is 1, by declaration order.
            writer.Write((Int32)result);

            BinaryStreamHelpers.WriteList(filenames, writer, (s, w) =>
            {
                w.Write(s);
            });
        }

        public void Read(IBinaryReader reader)
        {
            requestId = reader.ReadString();
            result = (FileBrowserResultEnum)reader.ReadInt32();

            BinaryStreamHelpers.ReadList(out filenames, reader, r =>
            {
                return r.ReadString();
            });
        }

        public enum FileBrowserResultEnum
        {
            OK,
            Cancel
        }
    }
}
