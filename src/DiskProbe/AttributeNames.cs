/*
 * Maps an ATA SMART attribute id to a readable name for display. A fixed table holds the ids that
 * have a known name. Get gives a generated name for any other id, so every attribute a drive
 * reports gets a label and none is dropped.
 */
using System.Collections.Generic;

namespace DiskProbe
{
    // The usual names of the ATA SMART attributes. Vendors agree on most ids; any other id gets a
    // plain name with its number.
    internal static class AttributeNames
    {
        /// <summary>
        /// The table is keyed by attribute id and is only read after it is built. Some names appear
        /// under more than one id, such as 170 and 232, so a name does not always lead back to a
        /// single id.
        /// </summary>
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>
        {
            [1] = "Raw read error rate",
            [2] = "Throughput performance",
            [3] = "Spin-up time",
            [4] = "Start/stop count",
            [5] = "Reallocated sectors count",
            [7] = "Seek error rate",
            [8] = "Seek time performance",
            [9] = "Power-on hours",
            [10] = "Spin retry count",
            [11] = "Calibration retry count",
            [12] = "Power cycle count",
            [169] = "Remaining life",
            [170] = "Available reserved space",
            [171] = "Program fail count",
            [172] = "Erase fail count",
            [173] = "Wear leveling count",
            [174] = "Unexpected power loss count",
            [177] = "Wear range delta",
            [180] = "Unused reserved block count",
            [181] = "Program fail count (total)",
            [182] = "Erase fail count (total)",
            [183] = "Runtime bad block",
            [184] = "End-to-end error",
            [187] = "Reported uncorrectable errors",
            [188] = "Command timeout",
            [189] = "High fly writes",
            [190] = "Airflow temperature",
            [191] = "G-sense error rate",
            [192] = "Power-off retract count",
            [193] = "Load cycle count",
            [194] = "Temperature",
            [195] = "Hardware ECC recovered",
            [196] = "Reallocation event count",
            [197] = "Current pending sector count",
            [198] = "Offline uncorrectable sectors",
            [199] = "UltraDMA CRC error count",
            [200] = "Multi-zone error rate",
            [202] = "Percentage lifetime remaining",
            [231] = "SSD life left",
            [232] = "Available reserved space",
            [233] = "Media wearout indicator",
            [241] = "Total LBAs written",
            [242] = "Total LBAs read",
            [246] = "Total host sector writes",
        };

        /// <summary>
        /// A lookup miss never throws. For example, id 250 is not in the table and comes back as
        /// "Vendor specific 250".
        /// </summary>
        public static string Get(int id) => Names.TryGetValue(id, out string name) ? name : "Vendor specific " + id;
    }
}
