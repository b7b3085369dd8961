// Stand-in for the maker's driver framework: the adapter API a driver sends its serial flash commands through.
using System.Linq;
using AlgoFoundation;

namespace AlgoApi
{
    public class SQspiCommandParameters
    {
        public SQspiCommandParameters(string name, byte opcode, int commandLanes, int addressLanes, int dataLanes, int addressBytes, int modeBytes, int dummyCycles,
            byte statusOpcode = 0x05, byte writeEnableOpcode = 0x06, uint busyMask = 0x01, uint readyValue = 0x00, uint timeout = 0xFF)
        {
            Name = name;
            Opcode = opcode;
            CommandLanes = commandLanes;
            AddressLanes = addressLanes;
            DataLanes = dataLanes;
            AddressBytes = addressBytes;
            ModeBytes = modeBytes;
            DummyCycles = dummyCycles;
            StatusOpcode = statusOpcode;
            WriteEnableOpcode = writeEnableOpcode;
            BusyMask = busyMask;
            ReadyValue = readyValue;
            Timeout = timeout;
        }

        public string Name { get; }
        public byte Opcode { get; }
        public int CommandLanes { get; }
        public int AddressLanes { get; }
        public int DataLanes { get; }
        public int AddressBytes { get; }
        public int ModeBytes { get; }
        public int DummyCycles { get; }
        public byte StatusOpcode { get; }
        public byte WriteEnableOpcode { get; }
        public uint BusyMask { get; }
        public uint ReadyValue { get; }
        public uint Timeout { get; }
    }

    public class spiApiResponse
    {
        public bool Fail { get; set; }
        public string ResponseString { get; set; }
    }

    public interface IAlgoFpgaV04
    {
        // Reads length x count bytes; data always holds that many bytes, zeros when the command failed
        spiApiResponse ReadDataFifo(SQspiCommandParameters cmd, uint address, int length, int count, out byte[] data);

        // Sends write enable first when writeEnable is set
        spiApiResponse WriteCmdFifoData(SQspiCommandParameters cmd, uint address, byte[] data, bool writeEnable, bool waitReady);

        spiApiResponse PowerUp(VoltageLevel ioVoltage);

        spiApiResponse PowerDown();

        // "9D 60 18 ": each byte in hex followed by a space
        string CreateStringFromBuffer(string prefix, byte[] bytes)
        {
            return prefix + string.Concat(bytes.Select(b => $"{b:X2} "));
        }
    }
}
