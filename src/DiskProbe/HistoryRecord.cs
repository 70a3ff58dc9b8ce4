using System;
using System.Collections.Generic;

namespace DiskProbe
{
    /// <summary>
    /// One entry of a drive's test history: when it was taken, what happened, and its numbers
    /// and texts by key.
    /// </summary>
    internal sealed class HistoryRecord
    {
        public DateTime Time = DateTime.Now;
        public string Event = "";
        public readonly Dictionary<string, double> N = new Dictionary<string, double>();
        public readonly Dictionary<string, string> S = new Dictionary<string, string>();

        public double? Get(string key)
        {
            return N.TryGetValue(key, out double v) ? v : (double?)null;
        }

        public string Text(string key)
        {
            return S.TryGetValue(key, out string v) ? v : "";
        }
    }
}
