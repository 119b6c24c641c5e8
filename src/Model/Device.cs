using System;

namespace BelraTix.Model
{
    /// <summary>
    /// A paired phone, as stored in the DEVICES table. MTime is the last sync time; Ticks 0 means
    /// never synced.
    /// </summary>
    public class Device
    {
        public long Id { get; set; }
        public string Uid { get; set; }
        public string Brand { get; set; }
        public string SDevice { get; set; }
        public string Model { get; set; }
        public DateTime MTime { get; set; }
        /// <summary>
        /// The PC folder that file sync keeps equal to the phone's; empty when none is chosen.
        /// </summary>
        public string SyncDir { get; set; }
    }
}
