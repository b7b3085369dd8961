/*
 * Defines the operations an IS25 job runs against the adapter. Each wraps an IAlgoFpgaV04 and the
 * shared settings, and its Run either reads registers into the settings report or changes the chip
 * and reads it back. It throws ViperException on a failed adapter response or a mismatch. Read and
 * Write in the base class build the SPI commands, and each turns a failed response into an
 * exception named after the command. The PPB helper reads the ASP register first to learn where
 * the 4 KB sectors lie, then polls every PPB address.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoIssiIs25
{
    // What every IS25 operation shares: the adapter, the settings and the commands it sends
    [Serializable]
    public abstract class AlgoIs25Operation : IRun
    {
        protected IAlgoFpgaV04 _api;
        protected AlgoIs25AlgorithmSettings _parms;

        protected AlgoIs25Operation(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters, string name, bool enabled)
        {
            _api = api;
            _parms = parameters;
            Name = name;
            Enabled = enabled;
        }

        public string Name { get; }
        public bool Enabled { get; set; }

        public abstract void Run();

        /// <summary>
        /// Accepts by default; operations that take host input through Put override this to report
        /// bad input.
        /// </summary>
        public virtual bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        /// <summary>
        /// Ignores cmd by default; subclasses parse it into the value their Run uses.
        /// </summary>
        public virtual string Put(string cmd)
        {
            return null;
        }

        // The read flow only reads the device back
        protected bool ReadFlow => _parms.JobOperation == JobOperation.Read;

        /// <summary>
        /// Total user bytes; for example, 256-byte pages × 65536 pages = 0x1000000 (16 MB). This is
        /// the size the PPB layout is computed from.
        /// </summary>
        protected long FlashBytes => _parms.PageSize * _parms.NumUserPages;

        /// <summary>
        /// Reads length bytes in one transfer from address, with the given address width and dummy
        /// cycles. A failed response becomes a FailedToReadFromFlash exception rather than
        /// returning partial data.
        /// </summary>
        protected byte[] Read(string name, byte opcode, int length, uint address = 0, int addressBytes = 0, int dummyCycles = 0)
        {
            SQspiCommandParameters cmdParameters = new SQspiCommandParameters(name, opcode, 1, 1, 1, addressBytes, 0, dummyCycles);
            spiApiResponse response = _api.ReadDataFifo(cmdParameters, address, length, 1, out byte[] bytes);
            if (response.Fail) { throw new ViperException(ErrorCodes.FailedToReadFromFlash, $"Failed to {name} - " + response.ResponseString); }
            return bytes;
        }

        /// <summary>
        /// data may be empty for commands that carry no payload, such as Erase PPB or Program PPB.
        /// A failed response throws FlashWriteFail.
        /// </summary>
        protected void Write(string name, byte opcode, byte[] data, uint address = 0, int addressBytes = 0)
        {
            SQspiCommandParameters cmdParameters = new SQspiCommandParameters(name, opcode, 1, 1, 1, addressBytes, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            spiApiResponse response = _api.WriteCmdFifoData(cmdParameters, address, data, true, true);
            if (response.Fail) { throw new ViperException(ErrorCodes.FlashWriteFail, $"Failed to {name} - " + response.ResponseString); }
        }

        protected byte[] ReadAsp()
        {
            return Read("Read ASP Register", 0x2B, 2);
        }

        // TBPARM (ASP bit 15) at 0 puts the 4 KB sectors at the top
        protected bool TopSectors => (ReadAsp()[0] & 0x80) == 0;

        /// <summary>
        /// Reads the ASP once, then one PPB byte per index with a 4-byte address. Any value other
        /// than 0xFF counts as protected. A 16 MB part has 32 + (0x1000000 − 0x20000) / 0x10000 =
        /// 286 PPBs, so this makes 286 single-byte reads.
        /// </summary>
        protected List<long> ReadProtectedPpbs()
        {
            bool top = TopSectors;
            List<long> indexes = new List<long>();
            for (long index = 0; index < AlgoIs25PPBSettings.PpbRegistersCount(FlashBytes); index++)
            {
                if (Read("Read PPB", 0xFC, 1, AlgoIs25PPBSettings.PpbAddress(index, FlashBytes, top), 4)[0] != 0xFF) { indexes.Add(index); }
            }
            return indexes;
        }
    }

    public class AlgoIs25IdCheckOperation : AlgoIs25Operation
    {
        public AlgoIs25IdCheckOperation(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters) : base(api, parameters, "ID Check", true)
        {
        }

        public override void Run()
        {
            // The read length follows ChipId, so only that many ID bytes are fetched and compared;
            // any longer ID the chip has is ignored.
            byte[] bytes = Read("Read JEDEC ID", 0x9F, _parms.ChipId.Length);
            if (!bytes.SequenceEqual(_parms.ChipId))
            {
                throw new ViperException(ErrorCodes.VerificationFailed, $"ID Check failed - read {_api.CreateStringFromBuffer("", bytes)}expected {_api.CreateStringFromBuffer("", _parms.ChipId)}".TrimEnd());
            }
        }
    }

    public class AlgoIs25ReadUniqueId : AlgoIs25Operation
    {
        public AlgoIs25ReadUniqueId(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters) : base(api, parameters, "Read Unique ID", true)
        {
        }

        public override void Run()
        {
            // Uses a 3-byte address of 0 and 8 dummy cycles. The bytes are copied into the
            // existing UniqueId array, so anything holding that array sees the new ID.
            byte[] bytes = Read("Read Unique ID", 0x4B, _parms.UniqueId.Length, 0, 3, 8);
            Array.Copy(bytes, _parms.UniqueId, bytes.Length);
        }
    }

    public class AlgoIs25CheckInfoRowProtection : AlgoIs25Operation
    {
        public AlgoIs25CheckInfoRowProtection(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters) : base(api, parameters, "Check Information Row Protection", true)
        {
        }

        public override void Run()
        {
            // Stores the function register into the report as a side effect. Rows are checked from
            // 1 upward, so the lowest locked row is named; for example, 0x30 sets bits 4 and 5 and
            // reports row 1.
            _parms.FunctionRegisterBeforeProgramming = Read("Read Function Register", 0x48, 1)[0];
            for (int row = 0; row < 4; row++)
            {
                // IRL0-3: function register bits 4-7
                if ((_parms.FunctionRegisterBeforeProgramming & (0x10 << row)) != 0)
                {
                    throw new ViperException(ErrorCodes.VerificationFailed, $"Information Row {row + 1} is locked - Function Register {_parms.FunctionRegisterBeforeProgramming:X2}");
                }
            }
        }
    }

    /// <summary>
    /// A clear operation is always enabled and named "Clear Status Register". It records only the
    /// value before writing; its callback for the value after is null.
    /// </summary>
    public class AlgoIs25ClearStatusRegister : AlgoIs25RegisterOperation
    {
        public AlgoIs25ClearStatusRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters, byte value)
            : base(api, parameters, "Status Register", true, 0x05, 0x01, new[] { value }, new[] { parameters.StatusRegisterMask },
                bytes => parameters.StatusRegisterBeforeProgramming[0] = bytes[0], null)
        {
        }
    }

    public class AlgoIs25ClearBankAddressRegister : AlgoIs25RegisterOperation
    {
        public AlgoIs25ClearBankAddressRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters, byte value)
            : base(api, parameters, "Bank Address Register", true, 0x16, 0x18, new[] { value }, new[] { parameters.BankAddressRegisterMask },
                bytes => parameters.BankAddressRegisterBeforeProgramming = bytes[0], null)
        {
        }
    }

    public class AlgoIs25ClearPpb : AlgoIs25Operation
    {
        private readonly bool _verify;

        public AlgoIs25ClearPpb(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters, bool verify) : base(api, parameters, "Clear PPB", true)
        {
            _verify = verify;
        }

        public override void Run()
        {
            // One command clears every PPB at once. With verify set, every PPB is read back and
            // the first index still protected is reported.
            Write("Erase PPB", 0xE4, new byte[0]);
            if (_verify)
            {
                List<long> indexes = ReadProtectedPpbs();
                if (indexes.Count > 0) { throw new ViperException(ErrorCodes.VerificationFailed, $"Failed to Clear PPB {indexes[0]}"); }
            }
        }
    }

    public class AlgoIs25Erase : AlgoIs25Operation
    {
        private readonly int _tries;

        public AlgoIs25Erase(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters, int tries) : base(api, parameters, "Erase", true)
        {
            _tries = tries;
        }

        public override void Run()
        {
            // The do-while sends the erase at least once, so tries of 0 or 1 both mean a single
            // attempt. With tries = 3 and every attempt failing, tried reaches 1, 2, then 3, and
            // the loop stops after three sends.
            SQspiCommandParameters cmdParameters = new SQspiCommandParameters("Chip Erase", 0xC7, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            spiApiResponse response;
            int tried = 0;
            do
            {
                response = _api.WriteCmdFifoData(cmdParameters, 0, new byte[0], true, true);
            } while (response.Fail && ++tried < _tries);
            if (response.Fail) { throw new ViperException(ErrorCodes.FlashWriteFail, "Failed to Erase Chip - " + response.ResponseString); }

            if (_parms.InformationRowErasable)
            {
                for (uint row = 0; row < 4; row++)
                {
                    // Rows sit at 0x0000, 0x1000, 0x2000 and 0x3000 with 3-byte addresses. Write
                    // throws on the first failure, so rows after it stay unerased.
                    Write($"Erase Information Row {row + 1}", 0x64, new byte[0], row * 0x1000, 3);
                }
            }
        }
    }
}
