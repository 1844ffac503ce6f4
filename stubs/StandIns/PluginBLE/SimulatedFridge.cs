// Stands in for the fridges themselves, at the other end of the Bluetooth link. Loaded from the
// fridges file; the host API is described in CrossBluetoothLE.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Plugin.BLE
{
    // One fridge: advertised name, Id derived from the name, status packet in FridgeToAppPacket's
    // layout (the checksum in byte 10 is always kept right) and whether it ignores writes.
    public class SimulatedFridge
    {
        private static IReadOnlyList<SimulatedFridge> all = new SimulatedFridge[0];

        private readonly object sync = new object();
        private readonly byte[] status = new byte[11];
        private volatile bool inRange = true;

        private SimulatedFridge(string name, byte[] status, bool monitorOnly)
        {
            Name = name;
            MonitorOnly = monitorOnly;
            Id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name)));
            Store(status);
        }

        // Raised for each 11-byte write: the fridge, the command byte, and whether it was applied.
        public static event Action<SimulatedFridge, byte, bool> CommandReceived;

        // Raised after each change of the status; drives the notifications.
        internal event EventHandler Changed;

        public static IReadOnlyList<SimulatedFridge> All => all;
        public string Name { get; }
        public Guid Id { get; }
        public bool MonitorOnly { get; }

        public bool InRange
        {
            get { return inRange; }
            set
            {
                inRange = value;
                if (!value)
                {
                    BluetoothLE.Instance.SimulatedAdapter.Disconnect(d => d.Fridge == this);
                }
            }
        }

        public byte[] Status { get { lock (sync) { return (byte[])status.Clone(); } } }

        public void SetStatus(byte[] newStatus)
        {
            lock (sync)
            {
                Store(newStatus);
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }

        // Lines of "NAME HEX [monitor]"; blank lines and lines starting with # are skipped.
        public static IReadOnlyList<SimulatedFridge> Load(string path)
        {
            var fridges = new List<SimulatedFridge>();
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] parts = lines[i].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0].StartsWith("#"))
                {
                    continue;
                }

                bool monitorOnly = parts.Length == 3 && parts[2] == "monitor";
                if ((parts.Length != 2 && !monitorOnly) || (parts[1].Length != 20 && parts[1].Length != 22))
                {
                    throw new FormatException($"{path}:{i + 1}: expected NAME HEX [monitor], HEX of 10 or 11 bytes");
                }
                fridges.Add(new SimulatedFridge(parts[0], Convert.FromHexString(parts[1]), monitorOnly));
            }

            all = fridges.AsReadOnly();
            return all;
        }

        public static SimulatedFridge Find(string name) => all.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        // Takes a command packet (AppToFridgePacket's layout). False when malformed or the checksum is
        // wrong; a monitor-only fridge accepts it and changes nothing.
        internal bool Write(byte[] packet)
        {
            if (packet == null || packet.Length != 11)
            {
                return false;
            }

            bool valid = Checksum(packet) == packet[10];
            bool applied = valid && !MonitorOnly && packet[0] <= 7;
            if (applied)
            {
                lock (sync)
                {
                    Apply(packet);
                    status[10] = Checksum(status);
                }
                Changed?.Invoke(this, EventArgs.Empty);
            }

            CommandReceived?.Invoke(this, packet[0], applied);
            return valid;
        }

        private void Apply(byte[] p)
        {
            bool fahrenheit = (status[5] & 0x04) != 0;
            switch (p[0])
            {
                case 1: CopyBit(5, 1, p[1], 0); break; // standby, active-low
                case 2: status[8] = (byte)ConvertTemp((sbyte)p[2], p[3] != 0, fahrenheit); break; // target, in the unit of p[3]
                case 3: // units: temperature and target are converted to the new unit
                    bool toFahrenheit = p[3] != 0;
                    int temp = ConvertTemp((short)(status[0] << 8 | status[1]), fahrenheit, toFahrenheit);
                    status[0] = (byte)(temp >> 8);
                    status[1] = (byte)temp;
                    status[8] = (byte)ConvertTemp((sbyte)status[8], fahrenheit, toFahrenheit);
                    CopyBit(5, 2, (byte)(toFahrenheit ? 1 : 0), 0);
                    break;
                case 4: CopyBit(4, 0, p[4], 0); CopyBit(4, 1, p[4], 1); break; // battery protection
                case 5: CopyBit(5, 5, p[1], 1); break; // lid lock enabled, active-low
                case 6: CopyBit(5, 6, p[1], 2); break; // lid lock engaged, active-low
                case 7: CopyBit(4, 2, p[4], 2); break; // display dim
            }
        }

        // Celsius values are in half degrees, Fahrenheit values in whole degrees.
        private static int ConvertTemp(int value, bool fromFahrenheit, bool toFahrenheit)
        {
            if (fromFahrenheit == toFahrenheit)
            {
                return value;
            }
            double result = toFahrenheit ? value / 2.0 * 9.0 / 5.0 + 32.0 : (value - 32.0) * 5.0 / 9.0 * 2.0;
            return (int)Math.Round(result, MidpointRounding.AwayFromZero);
        }

        private void CopyBit(int index, int bit, byte source, int sourceBit)
        {
            status[index] = (byte)((status[index] & ~(1 << bit)) | (((source >> sourceBit) & 1) << bit));
        }

        private void Store(byte[] newStatus)
        {
            if (newStatus == null || (newStatus.Length != 10 && newStatus.Length != 11))
            {
                throw new ArgumentException("A fridge status is 10 or 11 bytes");
            }
            Array.Copy(newStatus, status, 10);
            status[10] = Checksum(status);
        }

        // Bytes 0..9 plus 29, mod 256.
        private static byte Checksum(byte[] packet) => (byte)(packet.Take(10).Sum(b => b) + 29);
    }
}
