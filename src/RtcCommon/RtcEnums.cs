/*
 * Declares the flag and status enums shared by the media engine and its reports. RtcModeEnum
 * values combine bitwise, so SendMask | ReceiveMask (3) means both directions.
 */
using System;

namespace Velletra.RtcCommon
{
    [Flags]
    public enum RtcModeEnum
    {
        SendMask = 1,
        ReceiveMask = 2
    }

    public enum RtcConnectionStatus
    {
        Disconnected,
        Connected
    }

    public enum RtcConnectionMethod
    {
        Direct,
        Relayed
    }

    public enum RtcThemeNotificationType
    {
        None
    }

    [Flags]
    public enum RtcThemeAdaptabilityMasks
    {
        None = 0
    }

    public enum ChatSoundEffect
    {
        None
    }

    public enum RtcVideoQualityPriority
    {
        None
    }
}
