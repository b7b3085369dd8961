/*
 * Adds the operations the host configures: register writes, PPB protection, the password and the
 * top/bottom sector choice. Where an operation takes host text, Put parses it into a value or
 * null, Validate turns null or out-of-range values into a DriverValidationError, and Run uses that
 * value. So Put, when called, must come before the other two. In the read flow Run writes nothing
 * and only reads back into the settings report. AlgoIs25RegisterOperation holds the shared
 * read-before, write, read-after and masked-compare sequence. Its subclasses differ only in
 * opcodes, masks, start values and which report fields they fill.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AlgoApi;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoIssiIs25
{
    // A register written with a value and verified under its mask; the read flow only reads it back
    public abstract class AlgoIs25RegisterOperation : AlgoIs25Operation
    {
        private readonly string _register;
        private readonly byte _readOpcode;
        private readonly byte _writeOpcode;
        /// <summary>
        /// Its length sets how many bytes are read back and how many bytes Put produces. Only the
        /// bits set in it are checked, both in Validate and after writing.
        /// </summary>
        private readonly byte[] _mask;
        /// <summary>
        /// The callback for the value before writing runs only in the write flow; the one for the
        /// value after runs in both flows. Either may be null.
        /// </summary>
        private readonly Action<byte[]> _storeBefore;
        private readonly Action<byte[]> _storeAfter;
        /// <summary>
        /// Put replaces this value, and null marks text that could not be parsed.
        /// </summary>
        private byte[] _value;

        // A clear runs before the regions, always enabled; the others run after them once the host enables them
        protected AlgoIs25RegisterOperation(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters, string register, bool clear, byte readOpcode, byte writeOpcode,
            byte[] value, byte[] mask, Action<byte[]> storeBefore, Action<byte[]> storeAfter)
            : base(api, parameters, clear ? "Clear " + register : register, clear)
        {
            _register = register;
            _readOpcode = readOpcode;
            _writeOpcode = writeOpcode;
            _value = value;
            _mask = mask;
            _storeBefore = storeBefore;
            _storeAfter = storeAfter;
        }

        // A hex value, the first byte the register's highest
        public override string Put(string cmd)
        {
            // Strips a "0x" prefix and parses hex, keeping the result only if it fits in the
            // mask's bytes. "0x1F" with a one-byte mask gives {0x1F}; "12345678" with a four-byte
            // mask gives {0x12, 0x34, 0x56, 0x78}. "123" with a one-byte mask fails, since 0x123
            // >> 8 is 1, so the value becomes null. Empty text also fails to parse and gives null.
            bool hex = ulong.TryParse(cmd.Trim().Replace("0x", ""), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong value);
            _value = hex && value >> (8 * _mask.Length) == 0
                ? Enumerable.Range(0, _mask.Length).Select(i => (byte)(value >> (8 * (_mask.Length - 1 - i)))).ToArray()
                : null;
            return null;
        }

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            // Passes only when each byte has no bits outside its mask byte. For example, 0x1F
            // under mask 0x0F fails because bit 4 lies outside the mask.
            if (_value != null && !_value.Where((b, i) => (b & ~_mask[i]) != 0).Any()) { return true; }
            errors.Add(new DriverValidationError(Name, $"{Name} takes a hex value within the mask {Convert.ToHexString(_mask)}"));
            return false;
        }

        public override void Run()
        {
            // In the write flow the register is read once before writing so its earlier value can
            // be reported.
            if (!ReadFlow)
            {
                _storeBefore?.Invoke(Read("Read " + _register, _readOpcode, _mask.Length));
                Write("Write " + _register, _writeOpcode, _value);
            }
            // The read-back happens in both flows, so the report's value after programming is
            // filled even when nothing is written.
            byte[] bytes = Read("Read " + _register, _readOpcode, _mask.Length);
            _storeAfter?.Invoke(bytes);
            // Compares only the bits in the mask. A value of 0x42 read back as 0x43 fails under
            // mask 0x0F, since (0x42 ^ 0x43) & 0x0F is 0x01, but passes under mask 0xFE.
            if (!ReadFlow && _value.Where((b, i) => ((b ^ bytes[i]) & _mask[i]) != 0).Any())
            {
                throw new ViperException(ErrorCodes.VerificationFailed, $"Failed to Set {_register} - {Convert.ToHexString(bytes)}");
            }
        }
    }

    public class AlgoIs25StatusRegister : AlgoIs25RegisterOperation
    {
        /// <summary>
        /// Uses the same opcodes as the status register clear, but stays disabled until the host
        /// enables it and reports the value after writing instead of before. The byte passed in is
        /// only the start value until Put replaces it.
        /// </summary>
        public AlgoIs25StatusRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters, byte value)
            : base(api, parameters, "Status Register", false, 0x05, 0x01, new[] { value }, new[] { parameters.StatusRegisterMask },
                null, bytes => parameters.StatusRegisterAfterProgramming[0] = bytes[0])
        {
        }
    }

    public class AlgoIs25FunctionRegister : AlgoIs25RegisterOperation
    {
        public AlgoIs25FunctionRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters, byte value)
            : base(api, parameters, "Function Register", false, 0x48, 0x42, new[] { value }, new[] { parameters.FunctionRegisterMask },
                null, bytes => parameters.FunctionRegisterAfterProgramming = bytes[0])
        {
        }
    }

    public class AlgoIs25ReadRegister : AlgoIs25RegisterOperation
    {
        public AlgoIs25ReadRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters, byte value)
            : base(api, parameters, "Read Register", false, 0x61, 0x65, new[] { value }, new[] { parameters.ReadRegisterMask },
                null, bytes => parameters.ReadRegisterAfterProgramming = bytes[0])
        {
        }
    }

    public class AlgoIs25ExtReadRegister : AlgoIs25RegisterOperation
    {
        public AlgoIs25ExtReadRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters, byte value)
            : base(api, parameters, "Extended Read Register", false, 0x81, 0x85, new[] { value }, new[] { parameters.ExtReadRegisterMask },
                null, bytes => parameters.ExtReadRegisterAfterProgramming = bytes[0])
        {
        }
    }

    public class AlgoIs25BankAddressRegister : AlgoIs25RegisterOperation
    {
        public AlgoIs25BankAddressRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters, byte value)
            : base(api, parameters, "Bank Address Register", false, 0x16, 0x18, new[] { value }, new[] { parameters.BankAddressRegisterMask },
                null, bytes => parameters.BankAddressRegisterAfterProgramming = bytes[0])
        {
        }
    }

    public class AlgoIs25AutoBootRegister : AlgoIs25RegisterOperation
    {
        /// <summary>
        /// Starts from four zero bytes and checks them under AutoBootRegisterMask. The mask must
        /// therefore hold at least four bytes, or Validate and the compare in Run index past its
        /// end.
        /// </summary>
        public AlgoIs25AutoBootRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters)
            : base(api, parameters, "AutoBoot Register", false, 0x14, 0x15, new byte[4], parameters.AutoBootRegisterMask,
                bytes => parameters.AutoBootRegBeforeProgramming = bytes, bytes => parameters.AutoBootRegAfterProgramming = bytes)
        {
        }
    }

    public class AlgoIs25AspRegister : AlgoIs25RegisterOperation
    {
        /// <summary>
        /// Unless Put changes it, this writes 0xFFFF and compares all 16 bits.
        /// </summary>
        public AlgoIs25AspRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters)
            : base(api, parameters, "ASP Register", false, 0x2B, 0x2F, new byte[] { 0xFF, 0xFF }, new byte[] { 0xFF, 0xFF },
                bytes => parameters.AspRegBeforeProgramming = bytes, bytes => parameters.AspRegAfterProgramming = bytes)
        {
        }
    }

    // Protects the sectors and blocks whose PPB indexes the host gives, such as "13,22-27,31-40,47"
    public class AlgoIs25PPBSettings : AlgoIs25Operation
    {
        private string _text = "";
        private List<long> _indexes = new List<long>();

        public AlgoIs25PPBSettings(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters) : base(api, parameters, "PPB Settings", false)
        {
        }

        // One PPB for each 4 KB sector of 128 KB, one for each 64 KB block of the rest
        public static long PpbRegistersCount(long bytes)
        {
            // Assumes at least 128 KB. For 16 MB this gives 32 + 254 = 286; a 64 KB size would
            // give 31.
            return 32 + (bytes - 0x20000) / 0x10000;
        }

        // Index 0 is the lowest address; the 4 KB sectors sit at the bottom, or at the top
        public static uint PpbAddress(long index, long bytes, bool topSectors)
        {
            // Worked for 16 MB (254 blocks). Bottom layout: index 31 maps to 0x1F000, 32 to
            // 0x20000 and 33 to 0x30000. Top layout: index 253 maps to 0xFD0000, 254 to 0xFE0000
            // and 285 to 0xFE0000 + 31 × 0x1000 = 0xFFF000.
            long blocks = PpbRegistersCount(bytes) - 32;
            if (topSectors)
            {
                return (uint)(index < blocks ? index * 0x10000 : blocks * 0x10000 + (index - blocks) * 0x1000);
            }
            return (uint)(index < 32 ? index * 0x1000 : 0x20000 + (index - 32) * 0x10000);
        }

        public override string Put(string cmd)
        {
            // "13,22-24" gives 13, 22, 23, 24. A reversed range such as "5-3", a lone "-1" (its
            // first bound is empty), "3-", or empty text all set the list to null and stop
            // parsing. Duplicates such as "1,1" are kept as given.
            _text = cmd;
            _indexes = new List<long>();
            foreach (string part in cmd.Split(','))
            {
                string[] bounds = part.Split('-');
                if (bounds.Length > 2 || !long.TryParse(bounds[0], out long low) || !long.TryParse(bounds[^1], out long high) || low > high)
                {
                    _indexes = null;
                    break;
                }
                for (long index = low; index <= high; index++) { _indexes.Add(index); }
            }
            return null;
        }

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            // The null check comes first. Before any Put the list is empty and passes, so nothing
            // is programmed; an out-of-range list names its largest index.
            long count = PpbRegistersCount(FlashBytes);
            string error = _indexes == null ? $"Cannot read PPB Settings \"{_text}\" - enter indexes and ranges such as 13,22-27,31-40,47"
                : _indexes.Any(index => index >= count) ? $"PPB index {_indexes.Max()} is past the last PPB register, {count - 1}"
                : null;
            if (error == null) { return true; }
            errors.Add(new DriverValidationError(Name, error));
            return false;
        }

        public override void Run()
        {
            if (!ReadFlow)
            {
                // The sector layout is read once before programming, so every index in this run
                // maps to addresses under the same layout.
                bool top = TopSectors;
                foreach (long index in _indexes)
                {
                    Write($"Program PPB {index}", 0xFD, new byte[0], PpbAddress(index, FlashBytes, top), 4);
                }
            }
            List<long> protectedIndexes = ReadProtectedPpbs();
            // The report lists the indexes read as protected, each followed by ", ", for example
            // "13, 22, 23, ". It is empty when none are protected.
            _parms.PpbSettingsAfterProgramming = string.Concat(protectedIndexes.Select(index => index + ", "));
            // The read flow never fails here. In the write flow only requested indexes that did
            // not read back as protected fail, and the first of them is named; PPBs that were
            // already protected are not an error.
            long[] unprotected = ReadFlow ? new long[0] : _indexes.Except(protectedIndexes).ToArray();
            if (unprotected.Length > 0) { throw new ViperException(ErrorCodes.VerificationFailed, $"Failed to Program PPB {unprotected[0]}"); }
        }
    }

    public class AlgoIs25PasswordRegister : AlgoIs25Operation
    {
        /// <summary>
        /// Starts as all 0xFF bytes; Put replaces it, or sets it to null on bad text.
        /// </summary>
        private byte[] _password = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };

        public AlgoIs25PasswordRegister(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters) : base(api, parameters, "Password Register", false)
        {
        }

        // 16 hex digits, the 64-bit password
        public override string Put(string cmd)
        {
            // Requires exactly 16 hex digits, with no prefix or spaces. The first two digits
            // become the first of the 8 bytes.
            _password = Regex.IsMatch(cmd, "^[0-9A-Fa-f]{16}$") ? Convert.FromHexString(cmd) : null;
            return null;
        }

        public override bool Validate(Collection<DriverValidationError> errors)
        {
            if (_password != null) { return true; }
            errors.Add(new DriverValidationError(Name, "The password takes 16 hex digits"));
            return false;
        }

        public override void Run()
        {
            if (!ReadFlow)
            {
                Write("Program Password", 0xE8, _password);
                // The password is read back and all 8 bytes must match what was written.
                if (!Read("Read Password", 0xE7, _password.Length).SequenceEqual(_password)) { throw new ViperException(ErrorCodes.VerificationFailed, "Failed to Program Password"); }
            }
            // ASP bit 2 at 0: password protection mode
            _parms.PasswordProtected = (ReadAsp()[1] & 0x04) == 0 ? "Password is Protected" : "Password is NOT Protected";
        }
    }

    // Programs TBPARM (ASP bit 15) to 0: the 4 KB sectors go to the top (OTP)
    public class AlgoIs25TopBottomSelection : AlgoIs25Operation
    {
        public AlgoIs25TopBottomSelection(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters) : base(api, parameters, "Top/Bottom Selection", false)
        {
        }

        public override void Run()
        {
            if (!ReadFlow)
            {
                // Only bit 15 of the value is 0. Since TopSectors tests that same bit, PPB indexes
                // map to the top layout once it is programmed.
                Write("Program ASP Register", 0x2F, new byte[] { 0x7F, 0xFF });
            }
            _parms.AspRegAfterProgramming = ReadAsp();
            // The ASP is read back in both flows and stored as the value after programming. Only
            // the write flow fails when bit 15 still reads 1.
            if (!ReadFlow && (_parms.AspRegAfterProgramming[0] & 0x80) != 0) { throw new ViperException(ErrorCodes.VerificationFailed, "Failed to Program TBPARM"); }
        }
    }
}
