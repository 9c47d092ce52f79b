// Stand-in for the device itself, which these machines don't have: it takes the command frames
// (direction, command char, parameters, '\r') written to endpoint 2 and computes each reply from
// its own state: identity, battery, clock, default user, data pages and flash partitions.
// A reply is direction, command char, payload, '\r'; an error is direction, 'E', code low byte,
// code high byte, '\r'. Tests set its data pages, battery level and revisions directly, and may
// have it send its replies in packets or keep a worn flash partition.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LibUsbDotNet.Main;

namespace StandIn
{
    public class DeviceStandIn
    {
        public const int PageSize = 512;

        // Error codes the device answers
        public const int BadCommand = 0x0100;
        public const int BadNumberOfParameters = 0x0101;
        public const int InvalidPagePart = 0x0123;

        const byte InfoPartition = 4;
        const byte ClosePartition = 0xFF;
        const int FirmwarePartitionPages = 256;
        const int InfoPartitionPages = 4;

        private readonly object _locker = new object();
        private readonly Dictionary<string, Command> _commands;
        private readonly Dictionary<byte, byte[]> _partitions = new Dictionary<byte, byte[]>();
        private byte[] _reply;
        private ulong _clockSet;
        private DateTime _clockSetAt;
        private uint _defaultUser;
        private byte _currentFirmware = 1;
        private byte? _openPartition;
        private int _cursor;

        public DeviceStandIn(string serial)
        {
            Serial = serial;
            Model = "HXSMART";
            HardwareRevision = "1.0.0";
            RcRevision = "RC1";
            HxBslRevision = "2.0.0";
            BatteryLevel = 100;
            Pages = new Dictionary<uint, byte[]>();
            Received = new List<byte[]>();

            for (byte part = 1; part <= 3; part++)
                _partitions[part] = Erased(FirmwarePartitionPages * PageSize);
            _partitions[InfoPartition] = Erased(InfoPartitionPages * PageSize);
            // One entry page per firmware partition, at the page of its id
            for (byte part = 1; part <= 3; part++)
            {
                var entry = new byte[PageSize];
                entry[6] = part;
                entry[7] = 2;
                BitConverter.GetBytes(FirmwarePartitionPages).CopyTo(entry, 8);
                if (part == 1) new byte[] { 1, 0, 7 }.CopyTo(entry, 13);
                entry.CopyTo(_partitions[InfoPartition], part * PageSize);
            }

            _commands = new Dictionary<string, Command>
            {
                { "?I", new Command(0, p => Text(string.Join(",", Model, Serial, HardwareRevision, FirmwareRevision))) },
                { "?&", new Command(0, p => Text(RcRevision)) },
                { "?9", new Command(0, HxBsl) },
                { "?L", new Command(0, p => new[] { (byte)(0x80 | BatteryLevel) }) },
                { "?H", new Command(0, p => LittleEndian(Clock, 6)) },
                { "!H", new Command(6, p => { _clockSet = FromLittleEndian(p); _clockSetAt = DateTime.UtcNow; return Empty; }) },
                { "?~", new Command(0, p => Empty) },
                { "?U", new Command(0, p => LittleEndian(_defaultUser, 4)) },
                { "!U", new Command(4, p => { _defaultUser = (uint)FromLittleEndian(p); return Empty; }) },
                { "?Y", new Command(12, Range) },
                { "?G", new Command(4, p => DataPage((uint)FromLittleEndian(p))) },
                { "!J", new Command(0, p => { Pages.Clear(); return Empty; }) },
                { "!R", new Command(0, p => Empty) },
                { "!F", new Command(0, p => Empty) },
                { "!<", new Command(0, Restart) },
                { "?8", new Command(0, p => InfoEntry(_currentFirmware)) },
                { "!0", new Command(1, OpenPartition) },
                { "!1", new Command(4, p => { OpenedPartition(); _cursor = checked((int)FromLittleEndian(p) * PageSize); return Empty; }) },
                { "?2", new Command(0, p => Transfer(new byte[PageSize], false)) },
                { "!2", new Command(32, p => Transfer(p, true)) },
                { "!3", new Command(0, ErasePartition) },
                { "!5", new Command(1, Flag) },
            };
        }

        public string Serial { get; private set; }

        /// <summary>
        /// Set before plugging: the device then shows as a HID device in its bootloader.
        /// </summary>
        public bool Bootloader { get; set; }

        public string Model { get; set; }

        public string HardwareRevision { get; set; }

        public string RcRevision { get; set; }

        public string HxBslRevision { get; set; }

        public int BatteryLevel { get; set; }

        /// <summary>
        /// Bytes the device sends for each read; 0 sends the whole reply at once.
        /// </summary>
        public int PacketSize { get; set; }

        /// <summary>
        /// A partition whose flash no longer takes writes: it acknowledges them and keeps its content.
        /// </summary>
        public byte? WornPartition { get; set; }

        /// <summary>
        /// Recorded data pages by page number; a page not here reads as 0xFF.
        /// </summary>
        public Dictionary<uint, byte[]> Pages { get; private set; }

        /// <summary>
        /// Every command frame received, in order.
        /// </summary>
        public List<byte[]> Received { get; private set; }

        public byte? FlaggedPartition { get; private set; }

        public string Location { get; internal set; }

        public string PhysicalObjectName { get; internal set; }

        internal UsbRegistry Registry { get; private set; }

        /// <summary>
        /// Data revision of the current firmware partition's info entry.
        /// </summary>
        public string FirmwareRevision
        {
            get { return string.Join(".", InfoEntry(_currentFirmware).Skip(13).Take(3)); }
        }

        public ulong Clock
        {
            get { return _clockSet + (ulong)((DateTime.UtcNow - _clockSetAt).TotalSeconds * 256); }
        }

        /// <summary>
        /// A copy of a partition's content.
        /// </summary>
        public byte[] Partition(byte partitionId)
        {
            lock (_locker) return (byte[])_partitions[partitionId].Clone();
        }

        public byte[] InfoEntry(byte partitionId)
        {
            lock (_locker) return _partitions[InfoPartition].Skip(partitionId * PageSize).Take(PageSize).ToArray();
        }

        internal void PluggedIn(UsbRegistry registry)
        {
            Registry = registry;
            _clockSetAt = DateTime.UtcNow;
            _clockSet = (ulong)((_clockSetAt - new DateTime(1970, 1, 1)).TotalSeconds * 256);
        }

        internal void Receive(byte[] frame)
        {
            lock (_locker)
            {
                Received.Add((byte[])frame.Clone());
                _reply = Execute(frame);
            }
        }

        internal int TakeReply(byte[] buffer)
        {
            lock (_locker)
            {
                if (_reply == null) return 0;
                int length = Math.Min(buffer.Length, PacketSize > 0 ? Math.Min(PacketSize, _reply.Length) : _reply.Length);
                Array.Copy(_reply, buffer, length);
                _reply = length == _reply.Length ? null : _reply.Skip(length).ToArray();
                return length;
            }
        }

        // What was sent and not read; a packet never outgrows the reader's buffer, so with packets
        // the rest of the reply is still in the device.
        internal void DropReply()
        {
            lock (_locker) if (PacketSize == 0) _reply = null;
        }

        private byte[] Execute(byte[] frame)
        {
            byte direction = frame[0];
            Command command;
            if (frame.Length < 3 || frame[frame.Length - 1] != '\r' ||
                !_commands.TryGetValue(Encoding.ASCII.GetString(frame, 0, 2), out command))
                return Error(direction, BadCommand);

            byte[] parameters = frame.Skip(2).Take(frame.Length - 3).ToArray();
            if (parameters.Length != command.ParameterCount) return Error(direction, BadNumberOfParameters);

            byte[] payload;
            try
            {
                payload = command.Run(parameters);
            }
            catch (CommandError e)
            {
                return Error(direction, e.Code);
            }
            if (payload == null) return null;
            return new[] { direction, frame[1] }.Concat(payload).Concat(new[] { (byte)'\r' }).ToArray();
        }

        private static byte[] Error(byte direction, int code)
        {
            return new[] { direction, (byte)'E', (byte)(code & 0xFF), (byte)(code >> 8), (byte)'\r' };
        }

        private byte[] HxBsl(byte[] parameters)
        {
            var payload = new byte[128];
            HxBslRevision.Split('.').Select(byte.Parse).ToArray().CopyTo(payload, 0);
            return payload;
        }

        // First page and count of the data pages whose timestamp lies in [min, max]
        private byte[] Range(byte[] parameters)
        {
            ulong min = FromLittleEndian(parameters.Take(6).ToArray());
            ulong max = FromLittleEndian(parameters.Skip(6).ToArray());
            List<uint> inRange = (from page in Pages
                                  let time = FromLittleEndian(page.Value.Take(6).ToArray())
                                  where time >= min && time <= max
                                  select page.Key).ToList();
            uint first = inRange.Count == 0 ? 0 : inRange.Min();
            return LittleEndian(first, 4).Concat(LittleEndian((ulong)inRange.Count, 4)).ToArray();
        }

        private byte[] DataPage(uint page)
        {
            byte[] data = Erased(PageSize);
            byte[] stored;
            if (Pages.TryGetValue(page, out stored)) Array.Copy(stored, data, Math.Min(stored.Length, PageSize));
            return data;
        }

        // Answers nothing: the device restarts on the partition flagged last
        private byte[] Restart(byte[] parameters)
        {
            if (FlaggedPartition.HasValue) _currentFirmware = FlaggedPartition.Value;
            _openPartition = null;
            return null;
        }

        private byte[] OpenPartition(byte[] parameters)
        {
            byte id = parameters[0];
            if (id == ClosePartition)
            {
                _openPartition = null;
                return Empty;
            }
            if (!_partitions.ContainsKey(id)) throw new CommandError(InvalidPagePart);
            _openPartition = id;
            _cursor = 0;
            return Empty;
        }

        private byte[] OpenedPartition()
        {
            if (!_openPartition.HasValue) throw new CommandError(InvalidPagePart);
            return _partitions[_openPartition.Value];
        }

        // Reads into, or writes from, the data at the cursor, and moves the cursor on
        private byte[] Transfer(byte[] data, bool write)
        {
            byte[] partition = OpenedPartition();
            if (_cursor + data.Length > partition.Length) throw new CommandError(InvalidPagePart);
            if (!write)
                Array.Copy(partition, _cursor, data, 0, data.Length);
            else if (_openPartition != WornPartition)
                Array.Copy(data, 0, partition, _cursor, data.Length);
            _cursor += data.Length;
            return write ? Empty : data;
        }

        private byte[] ErasePartition(byte[] parameters)
        {
            byte[] partition = OpenedPartition();
            Erased(partition.Length).CopyTo(partition, 0);
            return Empty;
        }

        private byte[] Flag(byte[] parameters)
        {
            if (parameters[0] < 1 || parameters[0] > 3) throw new CommandError(InvalidPagePart);
            FlaggedPartition = parameters[0];
            return Empty;
        }

        private static readonly byte[] Empty = new byte[0];

        private static byte[] Erased(int length)
        {
            return Enumerable.Repeat((byte)0xFF, length).ToArray();
        }

        private static byte[] Text(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        private static byte[] LittleEndian(ulong value, int length)
        {
            return BitConverter.GetBytes(value).Take(length).ToArray();
        }

        private static ulong FromLittleEndian(byte[] bytes)
        {
            ulong value = 0;
            for (int i = bytes.Length - 1; i >= 0; i--) value = (value << 8) | bytes[i];
            return value;
        }

        private class Command
        {
            public Command(int parameterCount, Func<byte[], byte[]> run)
            {
                ParameterCount = parameterCount;
                Run = run;
            }

            public int ParameterCount { get; private set; }

            public Func<byte[], byte[]> Run { get; private set; }
        }

        private class CommandError : Exception
        {
            public CommandError(int code)
            {
                Code = code;
            }

            public int Code { get; private set; }
        }
    }
}
