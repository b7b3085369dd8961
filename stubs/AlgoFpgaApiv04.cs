// Stand-in for the programming adapter with one IS25 serial NOR flash chip in its socket: a plain in-memory chip
// that answers the IS25 commands the drivers send, and nothing else. No timing: every command is done when it returns.
using System;
using System.Collections.Generic;
using AlgoFoundation;

namespace AlgoApi
{
    public class AlgoFpgaApiv04 : IAlgoFpgaV04
    {
        private readonly byte[] _jedecId;
        private readonly byte[] _array;
        private readonly byte[][] _informationRows = new byte[4][];
        /// <summary>
        /// A fresh random 16 bytes for each instance, where a real chip's unique ID is fixed, so
        /// two stubs give different IDs.
        /// </summary>
        private readonly byte[] _uniqueId = Guid.NewGuid().ToByteArray();
        private readonly byte[] _password = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        private readonly byte[] _autoBoot = new byte[4];
        private readonly byte[] _asp = { 0xFF, 0xFF };
        private readonly HashSet<uint> _protectedSectors = new HashSet<uint>();
        private byte _status;
        private byte _function;
        private byte _read;
        private byte _extRead = 0xF0;
        private byte _bankAddress;
        private bool _powered;

        public AlgoFpgaApiv04(byte[] jedecId, long size)
        {
            _jedecId = jedecId;
            _array = new byte[size];
            Array.Fill(_array, (byte)0xFF);
            for (int row = 0; row < _informationRows.Length; row++)
            {
                _informationRows[row] = new byte[256];
                Array.Fill(_informationRows[row], (byte)0xFF);
            }
        }

        public spiApiResponse PowerUp(VoltageLevel ioVoltage)
        {
            _powered = true;
            return Answer(null);
        }

        public spiApiResponse PowerDown()
        {
            _powered = false;
            return Answer(null);
        }

        /// <summary>
        /// The answer is chosen by opcode alone: the address-width and dummy-cycle settings in cmd
        /// are ignored. A read sent with the wrong dummy count therefore still returns aligned data
        /// here, where a real chip would return it shifted.
        /// </summary>
        public spiApiResponse ReadDataFifo(SQspiCommandParameters cmd, uint address, int length, int count, out byte[] data)
        {
            data = new byte[length * count];
            if (!_powered) { return Answer("Socket is not powered"); }
            byte[] source;
            switch (cmd.Opcode)
            {
                case 0x9F: source = _jedecId; break;
                case 0x4B: source = _uniqueId; break;
                case 0x05: source = new[] { _status }; break;
                case 0x48: source = new[] { _function }; break;
                case 0x61: source = new[] { _read }; break;
                case 0x81: source = new[] { _extRead }; break;
                case 0x14: source = _autoBoot; break;
                case 0x16: source = new[] { _bankAddress }; break;
                case 0x2B: source = _asp; break;
                case 0xFC: source = new[] { _protectedSectors.Contains(PpbSector(address)) ? (byte)0x00 : (byte)0xFF }; break;
                case 0xE7: source = _password; break;
                case 0x68: source = _informationRows[InformationRow(address)]; address &= 0xFF; break;
                case 0x03: case 0x0B: case 0x3B: case 0x6B: case 0x13: case 0x0C: case 0x3C: case 0x6C: source = _array; break;
                default: return Answer($"Unknown command {cmd.Opcode:X2}");
            }
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = source[(address + i) % source.Length];
            }
            return Answer(null);
        }

        public spiApiResponse WriteCmdFifoData(SQspiCommandParameters cmd, uint address, byte[] data, bool writeEnable, bool waitReady)
        {
            if (!_powered) { return Answer("Socket is not powered"); }
            int row = InformationRow(address);
            Action write;
            switch (cmd.Opcode)
            {
                case 0x01: write = () => _status = (byte)(data[0] & 0xFC); break;
                case 0x42: write = () => _function |= data[0]; break;
                case 0x65: write = () => _read = data[0]; break;
                case 0x85: write = () => _extRead = data[0]; break;
                case 0x15: write = () => Array.Copy(data, _autoBoot, _autoBoot.Length); break;
                case 0x18: write = () => _bankAddress = data[0]; break;
                case 0x2F: write = () => Program(_asp, 0, data); break;
                case 0xFD: write = () => _protectedSectors.Add(PpbSector(address)); break;
                case 0xE4: write = () => _protectedSectors.Clear(); break;
                case 0xE8: write = () => Program(_password, 0, data); break;
                case 0x62: write = () => Program(_informationRows[row], address & 0xFF, data); break;
                case 0x64: write = () => Array.Fill(_informationRows[row], (byte)0xFF); break;
                case 0x02: case 0x32: case 0x38: case 0x12: case 0x34: case 0x3E: write = () => Program(_array, address, data); break;
                case 0xC7: case 0x60: write = () => Array.Fill(_array, (byte)0xFF); break;
                default: return Answer($"Unknown command {cmd.Opcode:X2}");
            }
            if ((cmd.Opcode == 0x62 || cmd.Opcode == 0x64) && (_function & (0x10 << row)) != 0) { return Answer($"Information Row {row + 1} is locked"); }
            // Write enable (06) goes first when asked; without it the chip ignores writes and erases
            if (writeEnable) { write(); }
            return Answer(null);
        }

        // Programming only clears bits, and wraps within a 256-byte page
        private static void Program(byte[] target, uint address, byte[] data)
        {
            uint page = address & ~0xFFu;
            for (int i = 0; i < data.Length; i++)
            {
                target[page + ((address + i) & 0xFF)] &= data[i];
            }
        }

        private static int InformationRow(uint address) => (int)(address >> 12) & 3;

        // One PPB for each 4 KB sector of the bottom 128 KB (top when TBPARM, ASP bit 15, is 0), one for each 64 KB block elsewhere
        private uint PpbSector(uint address)
        {
            bool bottom = (_asp[0] & 0x80) != 0;
            bool sector = bottom ? address < 0x20000 : address >= _array.Length - 0x20000;
            return sector ? address & ~0xFFFu : address & ~0xFFFFu;
        }

        private static spiApiResponse Answer(string error) => new spiApiResponse { Fail = error != null, ResponseString = error ?? "OK" };
    }
}
