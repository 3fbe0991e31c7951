using System;

namespace BestHTTP.Statistics
{
    /// <summary>
    /// What are the requested statistics types of a GetStatistics request. Multiple statistics data can be requested by using the flags attribute.
    /// </summary>
    [Flags]
    public enum StatisticsQueryFlags : byte
    {
        Connections = 0x01,
        Cache = 0x02,
        Cookies = 0x04,
        /// <summary>
        /// All sets every bit of the byte, so it also matches flags added later.
        /// </summary>
        All = byte.MaxValue
    }
}
