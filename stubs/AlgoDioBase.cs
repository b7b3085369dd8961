// Stand-in for the maker's driver framework: the operation interface, the CRC-32 flash region and the power operations.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Hashing;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoDioBase
{
    public interface IRun
    {
        string Name { get; }
        bool Enabled { get; set; }
        void Run();
        bool Validate(Collection<DriverValidationError> errors);
        string Put(string cmd);
    }
}

namespace AlgoDioBase.StdOperations
{
    // A memory region: read, programmed, verified by CRC-32 and blank-checked through the adapter API
    public class FlashOperationCrc32
    {
        protected readonly IAlgoFpgaV04 Api;
        protected readonly AlgorithmSettings Settings;
        private readonly SQspiCommandParameters _dualRead;
        private readonly SQspiCommandParameters _quadRead;
        private readonly SQspiCommandParameters _program;

        public FlashOperationCrc32(string name, long numPages, IDictionary<string, string> attributes, IAlgoFpgaV04 api, AlgorithmSettings settings,
            SQspiCommandParameters dualRead, SQspiCommandParameters quadRead, SQspiCommandParameters program)
        {
            Name = name;
            Api = api;
            Settings = settings;
            _dualRead = dualRead;
            _quadRead = quadRead;
            _program = program;
            Size = numPages * settings.PageSize;
        }

        public string Name { get; }

        // The bytes Read, Program, Verify and BlankCheck cover: the whole region, or the host's image once stored
        public long Size { get; set; }

        protected long StartAddress { get; set; }

        public byte[] Read()
        {
            spiApiResponse response = Api.ReadDataFifo(Settings.DataWidth == 4 ? _quadRead : _dualRead, (uint)StartAddress, (int)Size, 1, out byte[] data);
            if (response.Fail) { throw new ViperException(ErrorCodes.FailedToReadFromFlash, $"Failed to Read {Name} - " + response.ResponseString); }
            return data;
        }

        public void Program(byte[] image)
        {
            for (long offset = 0; offset < Size; offset += Settings.PageSize)
            {
                byte[] page = image.AsSpan((int)offset, (int)Math.Min(Settings.PageSize, Size - offset)).ToArray();
                spiApiResponse response = Api.WriteCmdFifoData(_program, (uint)(StartAddress + offset), page, true, true);
                if (response.Fail) { throw new ViperException(ErrorCodes.FlashWriteFail, $"Failed to Program {Name} at {StartAddress + offset:X} - " + response.ResponseString); }
                Settings.ProgrammedBytes += page.Length;
            }
        }

        public void Verify(byte[] image)
        {
            uint expected = Crc32.HashToUInt32(image.AsSpan(0, (int)Size));
            uint actual = Crc32.HashToUInt32(Read());
            if (actual != expected) { throw new ViperException(ErrorCodes.VerificationFailed, $"Failed to Verify {Name} - CRC-32 {actual:X8}, expected {expected:X8}"); }
        }

        public void BlankCheck()
        {
            int index = Array.FindIndex(Read(), b => b != Settings.BlankState);
            if (index >= 0) { throw new ViperException(ErrorCodes.VerificationFailed, $"{Name} is not blank at {StartAddress + index:X}"); }
        }
    }

    public class PowerUpOperation : IRun
    {
        private readonly IAlgoFpgaV04 _api;
        private readonly AlgorithmSettings _parms;

        public PowerUpOperation(IAlgoFpgaV04 api, AlgorithmSettings parameters)
        {
            _api = api;
            _parms = parameters;
            Enabled = true;
        }

        public string Name => "Power Up";
        public bool Enabled { get; set; }

        public void Run()
        {
            spiApiResponse response = _api.PowerUp(_parms.IoVoltage);
            if (response.Fail) { throw new ViperException(ErrorCodes.SystemError, "Failed to Power Up - " + response.ResponseString); }
        }

        public bool Validate(Collection<DriverValidationError> errors) => true;

        public string Put(string cmd) => null;
    }

    public class PowerDownOperation : IRun
    {
        private readonly IAlgoFpgaV04 _api;

        public PowerDownOperation(IAlgoFpgaV04 api, AlgorithmSettings parameters)
        {
            _api = api;
            Enabled = true;
        }

        public string Name => "Power Down";
        public bool Enabled { get; set; }

        public void Run()
        {
            spiApiResponse response = _api.PowerDown();
            if (response.Fail) { throw new ViperException(ErrorCodes.SystemError, "Failed to Power Down - " + response.ResponseString); }
        }

        public bool Validate(Collection<DriverValidationError> errors) => true;

        public string Put(string cmd) => null;
    }
}
