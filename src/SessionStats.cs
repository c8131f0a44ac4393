/*
 * Holds one snapshot of a transfer session's statistics as plain settable properties, with Clone
 * as its only logic. Any property left unset keeps its type's default.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Norbenor.Transfer
{
    /// <summary>A snapshot of the statistics of a transfer session</summary>
    public class SessionStats
    {
        public ulong BandwidthCapKbps { get; set; }
        public string Cookie { get; set; }
        public uint DelayMs { get; set; }
        public string DestPath { get; set; }
        public string SourcePaths { get; set; }
        public string Direction { get; set; }
        public bool Encryption { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
        public ulong FilesComplete { get; set; }
        public ulong FilesFailed { get; set; }
        public string Host { get; set; }
        public string Id { get; set; }
        public string SessionId { get; set; }
        public Guid XferId { get; set; }
        public int XferRetry { get; set; }
        public uint MeasuredLinkRateKbps { get; set; }
        public ulong MinRateKbps { get; set; }
        /// <summary>
        /// An unset Policy is FAIR, the first enum member, which PolicyHelper.getMgmtValue turns
        /// into "Adaptive".
        /// </summary>
        public Policy Policy { get; set; }
        public ulong PreCalcTotalBytes { get; set; }
        public ulong PreCalcTotalFiles { get; set; }
        public bool Remote { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// An unset State is SUBMITTED, the first member of SessionState.
        /// </summary>
        public SessionState State { get; set; }
        public ulong TargetRateKbps { get; set; }
        public string Token { get; set; }
        public ulong TotalWrittenBytes { get; set; }
        public ulong TotalLostBytes { get; set; }
        public ulong TotalTransferredBytes { get; set; }
        public uint UdpPort { get; set; }
        public string User { get; set; }
        public ulong ElapsedUSec { get; set; }
        public string ManifestFilePath { get; set; }
        public bool OtherInitiated { get; set; }
        public int TransfersAttempted { get; set; }
        public int TransfersFailed { get; set; }
        public int TransfersPassed { get; set; }
        public int TransfersSkipped { get; set; }
        public int SourcePathsScanAttempted { get; set; }
        public int SourcePathsScanExcluded { get; set; }
        public int SourcePathsScanFailed { get; set; }
        public int SourcePathsScanIrregular { get; set; }
        /// <summary>
        /// Tags stays null until it is set, and it is the only mutable reference held here.
        /// </summary>
        public JObject Tags { get; set; }
        public int Pmtu { get; set; }

        /// <summary>Gets a copy of these statistics</summary>
        public SessionStats Clone()
        {
            // The copy is shallow: strings and value types are safe to share, but the copy and the
            // original hold the same Tags JObject, so editing it through one changes both.
            return (SessionStats)MemberwiseClone();
        }
    }
}
