// STAND-IN, not Galil's library: an in-memory replacement for Galil's communication library
// (a COM object) and the motion controller it talks to, with no network. It holds only the
// members that GalilMotionController calls. Commands are NAME or NAME=number; each stores a
// number under NAME, and records are snapshots of the stored numbers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace Galil
{
    public class Galil
    {
        readonly Dictionary<string, double> operands = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        string currentAddress = "OFFLINE";
        bool connected;
        Timer recordTimer;

        public event Action<object> onRecord;

        public string libraryVersion()
        {
            return "Galil stand-in 1.0 (in memory)";
        }

        public string address
        {
            get { return currentAddress; }
            set
            {
                recordsStart(0);
                connected = false;
                currentAddress = value;
            }
        }

        public int timeout_ms { get; set; }

        public string connection()
        {
            if (!IPAddress.TryParse(currentAddress.Split(' ')[0], out _))
                throw new COMException($"Cannot open a connection to '{currentAddress}'.");
            connected = true;
            return $"{currentAddress}, in-memory stand-in controller";
        }

        public double commandValue(string command)
        {
            var match = Regex.Match(command, @"^([A-Za-z]+)(=(.+))?$");
            double value = 1;
            if (!connected || !match.Success || (match.Groups[3].Success &&
                !double.TryParse(match.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value)))
                throw new COMException($"? {command}");
            lock (operands) operands[match.Groups[1].Value] = value;
            return value;
        }

        public void recordsStart(double period)
        {
            recordTimer?.Dispose();
            recordTimer = period > 0 ? new Timer(_ => SendRecord(), null, (int)period, (int)period) : null;
        }

        public double sourceValue(object record, string source)
        {
            ((Dictionary<string, double>)record).TryGetValue(source.TrimStart('_'), out var value);
            return value;
        }

        void SendRecord()
        {
            Dictionary<string, double> snapshot;
            lock (operands) snapshot = new Dictionary<string, double>(operands, operands.Comparer);
            onRecord?.Invoke(snapshot);
        }
    }
}
