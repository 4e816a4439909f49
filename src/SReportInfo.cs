/*
 * Status reports from the system: one for the local user and one for each remote connection.
 * SLocalReportInfo flattens a LocalUserReportInfo into its volume and three optional devices.
 * SRemoteReportInfo flattens a RemoteUserReportInfo into id, status, volume, method, byte counters
 * and live time. In both classes, Read builds a new report object and fills it field by field in
 * write order.
 */
using Velletra.Base.Math;
using Velletra.Base.Net;
using Velletra.Base.Serialization;
using Velletra.RtcCommon;
using System;

namespace Velletra.SystemProxy
{
    public class SLocalReportInfo : IBinaryStreamSerializable
    {
        public LocalUserReportInfo localReport = new LocalUserReportInfo();

        public void Write(IBinaryWriter writer)
        {
            writer.Write(localReport.Volume);
            writer.WriteAllowNull(localReport.CurrentInput);
            writer.WriteAllowNull(localReport.CurrentOutput);
            writer.WriteAllowNull(localReport.CurrentVideoInput);
        }
        public void Read(IBinaryReader reader)
        {
            // A new object replaces the default one, so a reference to the old localReport taken
            // before Read does not see the new values.
            localReport = new LocalUserReportInfo();
            localReport.Volume = reader.ReadSingle();
            localReport.CurrentInput = reader.ReadAllowNull<RtcInputSource>();
            localReport.CurrentOutput = reader.ReadAllowNull<RtcOutputSink>();
            localReport.CurrentVideoInput = reader.ReadAllowNull<RtcInputSource>();
        }
    }

    public class SRemoteReportInfo : IBinaryStreamSerializable
    {
        public RemoteUserReportInfo report;

        public void Write(IBinaryWriter writer)
        {
            // report has no default value, so it must be assigned before Write reads its members.
            writer.Write(report.ConnectionId);
            writer.Write((Int32)report.Status);
            writer.Write(report.Volume);
            writer.Write((Int32)report.Method);
            // The byte counters go as 64-bit values and LiveTimeSeconds as a single, matching
            // ReadInt64 and ReadSingle in Read.
            writer.Write(report.SentBytes);
            writer.Write(report.ReceivedBytes);
            writer.Write(report.LiveTimeSeconds);
        }

        public void Read(IBinaryReader reader)
        {
            report = new RemoteUserReportInfo();
            report.ConnectionId = reader.ReadString();
            report.Status = (RtcConnectionStatus)reader.ReadInt32();
            report.Volume = reader.ReadSingle();
            report.Method = (RtcConnectionMethod)reader.ReadInt32();
            report.SentBytes = reader.ReadInt64();
            report.ReceivedBytes = reader.ReadInt64();
            report.LiveTimeSeconds = reader.ReadSingle();
        }
    }
}
