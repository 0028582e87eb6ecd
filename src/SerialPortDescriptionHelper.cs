/*
 * Builds a cached list of serial ports, each with a display name, USB vendor and product IDs and a
 * reservation reason, and answers lookups against it. GetSerialPorts queries the WMI
 * Win32_SerialPort class and parses the IDs out of each PNP device ID. If the query throws, it
 * falls back to bare port names. The result lives in static fields and is rebuilt, under a lock,
 * only when the sorted set of port names changes. Every GetSerialPort overload searches that
 * cached list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using WoteverCommon.Extensions;

namespace ProMicroSimhubStandardLedDriverUtility
{
    public class SerialPortDescriptionHelper
    {
        /// <summary>
        /// Each pattern captures the four hex digits after VID_ or PID_ in a PNP device ID, and
        /// both are matched case-insensitively where they are used.
        /// </summary>
        private const string vidPattern = @"VID_([0-9A-F]{4})";
        private const string pidPattern = @"PID_([0-9A-F]{4})";
        /// <summary>
        /// The cache key is the port names sorted and comma-joined, for example "COM3,COM7", and
        /// lastres is the list built for that key.
        /// </summary>
        static string LastComList = null;
        private static List<SerialPortDescription> lastres;
        static object lockObj = new object();

        /// <summary>
        /// Keys are "VID_PID" in upper-case hex, and a port whose key is present gets the mapped
        /// text as its ReservedReason.
        /// </summary>
        static Dictionary<string, string> BannedDevices = new Dictionary<string, string>()
        {
            { "04D8_E903", "Sim-Lab Dash" },
            { "04D8_E7FF", "Grid by Simlab" },
            { "04D8_E762", "Grid by Simlab" },
            { "04D8_E761", "Grid by Simlab" },
            { "04D8_E760", "Grid by Simlab" },
            { "04D8_E75F", "Grid by Simlab" },
            { "1000_1000", "P1SIM P1-Eau Rouge EVO" },
            { "1111_1111", "P1SIM P1-Eau Rouge EVO" },
        };

        public static List<SerialPortDescription> GetSerialPorts()
        {
            var currentCom = string.Join(",", SerialPort.GetPortNames().OrderBy(i=>i));
            // Uses double-checked locking. The key is compared without the lock for the common
            // unchanged case, then recomputed and compared again inside the lock, so only one
            // thread rebuilds the list.
            if (LastComList == null || LastComList != currentCom)
            {
                lock (lockObj)
                {
                    currentCom = string.Join(",", SerialPort.GetPortNames().OrderBy(i => i));
                    if (LastComList == null || LastComList != currentCom)
                    {
                        var res = new List<SerialPortDescription>();

                        try
                        {
                            using (var searcher = new ManagementObjectSearcher("SELECT * FROM WIN32_SerialPort"))
                            {
                                var ports = searcher.Get().Cast<ManagementBaseObject>().ToList();
                                foreach (var port in ports)
                                {
                                    using (port)
                                    {

                                        var descr = new SerialPortDescription();

                                        descr.PortName = port.GetPropertyValue("DeviceID").ToString();

                                        // VID first holds the whole PNP device ID, so both
                                        // patterns can run on it before it is overwritten with the
                                        // captured digits.
                                        descr.VID = port.GetPropertyValue("PNPDeviceID").ToString();
                                        var caption = port.GetPropertyValue("Caption").ToString();
                                        // Strips the "(COMn)" suffix, so "USB Serial Device
                                        // (COM3)" becomes "USB Serial Device".
                                        descr.Description = Regex.Replace(caption, @"\(COM[0-9]*\)", "").Trim();

                                        var vidm = Regex.Match(descr.VID, vidPattern, RegexOptions.IgnoreCase);
                                        var pidm = Regex.Match(descr.VID, pidPattern, RegexOptions.IgnoreCase);

                                        // Without a VID match, a non-blank PNP ID stays whole in
                                        // VID and iVID ends up 0, while a blank one skips the
                                        // port. Any port without a PID match is skipped below.
                                        if (vidm.Success)
                                            descr.VID = vidm.Groups[1].Value;
                                        else if (string.IsNullOrWhiteSpace(descr.VID))
                                            continue;


                                        if (pidm.Success)
                                            descr.PID = pidm.Groups[1].Value;
                                        else continue;


                                        // Both matches are exactly four hex digits, so parsing
                                        // cannot overflow, e.g. "2341" gives 9025; an unparsed VID
                                        // leaves iVID at 0.
                                        descr.iVID = vidm.Success ? int.Parse(descr.VID, NumberStyles.HexNumber) : 0;
                                        descr.iPID = int.Parse(descr.PID, NumberStyles.HexNumber);

                                        // For example, VID "2341" and PID "8036" give the key
                                        // "2341_8036", which is looked up with null as the
                                        // fallback.
                                        var key = descr.VID + "_" + descr.PID;
                                        descr.ReservedReason = BannedDevices.GetValueOrDefault(key, null);
                                        res.Add(descr);
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // If the WMI query fails, every port is listed by name only, with zero
                            // IDs and no reservation, in place of any ports already added.
                            res.Clear();
                            foreach (var portName in SerialPort.GetPortNames())
                            {
                                res.Add(new SerialPortDescription()
                                {
                                    Description = portName,
                                    PortName = portName
                                });
                            }
                        }
                        // The list is published before the key, so a caller that sees the new key
                        // outside the lock returns the list built for it.
                        lastres = res;
                        LastComList = currentCom;
                    }
                }
            }
            // Every caller receives the same shared list instance.
            return lastres;

        }


        /// <summary>
        /// Matches on the parsed numeric IDs. Ports from the fallback path carry 0 for both IDs, so
        /// they never match nonzero ones.
        /// </summary>
        public static SerialPortDescription GetSerialPort(int vid, int pid)
        {
            return GetSerialPorts().FirstOrDefault(i => i.iPID == pid && i.iVID == vid);
        }

        /// <summary>
        /// Requests are tried in argument order, so the first request that matches any port wins,
        /// even if a later request would also match.
        /// </summary>
        public static SerialPortDescription GetSerialPort(params SerialPortRequest[] ports)
        {
            var all = GetSerialPorts();
            foreach (var port in ports)
            {
                var found = all.FirstOrDefault(i => i.iPID == port.iPID && i.iVID == port.iVID);
                if (found != null)
                    return found;
            }
            return null;
        }

        public static SerialPortDescription GetSerialPort(string serialPort)
        {
            // Port names compare case-insensitively, so "com3" finds "COM3", and the result is
            // null when no port matches.
            return GetSerialPorts().FirstOrDefault(i => i != null && i.PortName?.Equals(serialPort, System.StringComparison.InvariantCultureIgnoreCase) == true);
        }

    }


    /// <summary>
    /// Setters are internal, so only code in this assembly fills these instances.
    /// </summary>
    public class SerialPortDescription
    {
        public string PortName { get; internal set; }
        public string VID { get; internal set; }
        public string PID { get; internal set; }
        public string Description { get; internal set; }
        public int iVID { get; internal set; }
        public int iPID { get; internal set; }
        public string ReservedReason { get; internal set; }
    }

    /// <summary>
    /// Holds one numeric vendor and product pair for the ordered search in GetSerialPort.
    /// </summary>
    public class SerialPortRequest
    {
        public SerialPortRequest(int iVID, int iPID)
        {
            this.iVID = iVID;
            this.iPID = iPID;
        }

        public int iVID { get; internal set; }
        public int iPID { get; internal set; }
    }
}
