// Stands in for the fridges themselves, the devices at the other end of the Bluetooth link. Loaded
// from the fridges file; the host API is described in CrossBluetoothLE.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Plugin.BLE
{
    /// <summary>
    /// One fridge: advertised name, Id derived from the name, status packet in FridgeToAppPacket's
    /// layout (the checksum in byte 10 is always kept right) and whether it ignores writes.
    /// </summary>
    public class SimulatedFridge
    {
        private static IReadOnlyList<SimulatedFridge> all = new SimulatedFridge[0];

        private readonly object sync = new object();
        private readonly byte[] status = new byte[11];
        private bool inRange = true;

        private SimulatedFridge(string name, byte[] status, bool monitorOnly)
        {
            Name = name;
            MonitorOnly = monitorOnly;
            using (MD5 md5 = MD5.Create())
            {
                Id = new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name)));
            }
            Store(status);
        }

        /// <summary>
        /// Raised for every well-formed write: the fridge, the command byte, and whether it was applied.
        /// </summary>
        public static event Action<SimulatedFridge, byte, bool> CommandReceived;

        /// <summary>
        /// Raised after each change of the status; drives the notifications.
        /// </summary>
        internal event EventHandler Changed;

        public static IReadOnlyList<SimulatedFridge> All
        {
            get { return all; }
        }

        public string Name { get; }

        public Guid Id { get; }

        public bool MonitorOnly { get; }

        public bool InRange
        {
            get { lock (sync) { return inRange; } }
            set
            {
                lock (sync)
                {
                    inRange = value;
                }

                if (!value)
                {
                    BluetoothLE.Instance.SimulatedAdapter.Disconnect(d => d.Fridge == this);
                }
            }
        }

        /// <summary>
        /// A copy of the 11-byte status packet.
        /// </summary>
        public byte[] Status
        {
            get { lock (sync) { return (byte[])status.Clone(); } }
        }

        /// <summary>
        /// Takes 10 or 11 bytes; the checksum is recalculated and subscribers are notified.
        /// </summary>
        public void SetStatus(byte[] newStatus)
        {
            lock (sync)
            {
                Store(newStatus);
            }
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads lines of "NAME HEX [monitor]"; blank lines and lines starting with # are skipped.
        /// Replaces All. All fridges start in range.
        /// </summary>
        public static IReadOnlyList<SimulatedFridge> Load(string path)
        {
            var fridges = new List<SimulatedFridge>();
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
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

        public static SimulatedFridge Find(string name)
        {
            return all.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Takes an 11-byte command packet (AppToFridgePacket's layout). False when it is malformed
        /// or its checksum is wrong; a monitor-only fridge accepts it but changes nothing.
        /// </summary>
        internal bool Write(byte[] packet)
        {
            if (packet == null || packet.Length != 11)
            {
                return false;
            }

            byte command = packet[0];
            if (Checksum(packet) != packet[10])
            {
                CommandReceived?.Invoke(this, command, false);
                return false;
            }
            if (MonitorOnly || command > 7)
            {
                CommandReceived?.Invoke(this, command, false);
                return true;
            }

            lock (sync)
            {
                Apply(packet);
                status[10] = Checksum(status);
            }

            Changed?.Invoke(this, EventArgs.Empty);
            CommandReceived?.Invoke(this, command, true);
            return true;
        }

        private void Apply(byte[] packet)
        {
            bool fahrenheit = Bit(status[5], 2);
            switch (packet[0])
            {
                case 1: // standby, active-low
                    SetBit(5, 1, Bit(packet[1], 0));
                    break;
                case 2: // target, sent in the unit of packet byte 3
                    status[8] = (byte)ConvertTemp((sbyte)packet[2], packet[3] != 0, fahrenheit);
                    break;
                case 3: // units; temperature and target are converted to the new unit
                    bool toFahrenheit = packet[3] != 0;
                    int temp = ConvertTemp((short)(status[0] << 8 | status[1]), fahrenheit, toFahrenheit);
                    status[0] = (byte)(temp >> 8);
                    status[1] = (byte)temp;
                    status[8] = (byte)ConvertTemp((sbyte)status[8], fahrenheit, toFahrenheit);
                    SetBit(5, 2, toFahrenheit);
                    break;
                case 4: // battery protection, bits 0-1
                    status[4] = (byte)((status[4] & ~0x03) | (packet[4] & 0x03));
                    break;
                case 5: // lid lock enabled, active-low
                    SetBit(5, 5, Bit(packet[1], 1));
                    break;
                case 6: // lid lock engaged, active-low
                    SetBit(5, 6, Bit(packet[1], 2));
                    break;
                case 7: // display dim
                    SetBit(4, 2, Bit(packet[4], 2));
                    break;
            }
        }

        /// <summary>
        /// Celsius values are half degrees, Fahrenheit values whole degrees.
        /// </summary>
        private static int ConvertTemp(int value, bool fromFahrenheit, bool toFahrenheit)
        {
            if (fromFahrenheit == toFahrenheit)
            {
                return value;
            }
            if (toFahrenheit)
            {
                return (int)Math.Round(value / 2.0 * 9.0 / 5.0 + 32.0, MidpointRounding.AwayFromZero);
            }
            return (int)Math.Round((value - 32.0) * 5.0 / 9.0 * 2.0, MidpointRounding.AwayFromZero);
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

        private void SetBit(int index, int bit, bool value)
        {
            status[index] = value ? (byte)(status[index] | (1 << bit)) : (byte)(status[index] & ~(1 << bit));
        }

        private static bool Bit(byte value, int bit)
        {
            return ((value >> bit) & 1) != 0;
        }

        /// <summary>
        /// Bytes 0..9 plus 29, mod 256.
        /// </summary>
        private static byte Checksum(byte[] packet)
        {
            int sum = 29;
            for (int i = 0; i < 10; i++)
            {
                sum += packet[i];
            }
            return (byte)sum;
        }
    }
}
