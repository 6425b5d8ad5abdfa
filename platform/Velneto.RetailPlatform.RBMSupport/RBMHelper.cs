using System;
using System.Collections.Generic;
using System.IO;
using Velneto.RetailPlatform.Config;

namespace Velneto.RetailPlatform.RBMSupport
{
    /// <summary>
    /// Remote business monitoring: each component alert becomes one text file in the alert folder,
    /// which the monitoring service collects.
    /// </summary>
    public static class RBMHelper
    {
        private const string RBM_KEY = "RBMSupport";

        private static int _sequence = 0;

        public static bool Enabled
        {
            get { return bool.Parse(Cfg.GetString(RBM_KEY, "Enabled")); }
        }

        /// <summary>Writes the component, the alert type, then one key=value line a pair.</summary>
        public static void WriteComponentAlertMsgFile(string component, string alertType, List<string> keys, List<string> values)
        {
            string folder = Cfg.GetString(RBM_KEY, "AlertFolder");
            Directory.CreateDirectory(folder);

            List<string> lines = new List<string> { component, alertType };
            for (int i = 0; i < keys.Count; i++)
                lines.Add(keys[i] + "=" + values[i]);

            // The time and a sequence number keep the files apart and in the order written.
            string name = string.Format("{0:yyyyMMddHHmmssfff}_{1:D4}_{2}.txt", DateTime.Now, ++_sequence, alertType);
            File.WriteAllLines(Path.Combine(folder, name), lines);
        }
    }
}
