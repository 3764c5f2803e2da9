/*
 * Keeps a process-wide registry of AcopLink objects keyed by string, plus shared default interval
 * and protocol values, all in static fields without locking. Lookup and removal return quietly on
 * null or unknown keys.
 */
using System.Collections.Generic;
using System.Linq;

namespace AcopTransport
{
    public class AcopLinkFactory
    {
        private static int defaultInterval = 1000;
        private static string defaultProtocol = "TINE";
        private static Dictionary<string, AcopLink> lnkTbl = new Dictionary<string, AcopLink>();

        public static int GetDefaultInterval() { return defaultInterval; }
        public static void SetDefaultInterval(int value) { defaultInterval = value; }

        public static string GetDefaultProtocol() { return defaultProtocol; }
        public static void SetDefaultProtocol(string value) { defaultProtocol = value; }

        /// <summary>
        /// ToArray returns a snapshot, which later adds or removes do not change.
        /// </summary>
        public static AcopLink[] GetAcopLinks() { return lnkTbl.Values.ToArray(); }

        public static AcopLink GetAcopLink(string key)
        {
            if (key == null) return null;
            if (lnkTbl.ContainsKey(key)) return lnkTbl[key];
            return null;
        }

        public static void AddAcopLink(string key, AcopLink lnk)
        {
            // A duplicate key is ignored and the first link stays. There is no null check here, so
            // a null key makes ContainsKey throw ArgumentNullException.
            if (lnkTbl.ContainsKey(key)) return;
            lnkTbl.Add(key, lnk);
        }

        public static void removeAcopLink(string key)
        {
            if (key == null) return;
            if (!lnkTbl.ContainsKey(key)) return;
            lnkTbl.Remove(key);
        }
    }
}
