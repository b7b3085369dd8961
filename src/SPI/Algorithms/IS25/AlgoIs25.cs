/*
 * Holds the state shared by the IS25 drivers. AlgoIs25 groups the device's register defaults and
 * masks, the adapter, the settings, the CRC regions, the four information-row regions and the
 * erase operation. AlgoIs25AlgorithmSettings carries two kinds of data: the masks that the
 * register operations verify against, and the device report fields those operations fill in.
 * AlgoIs25InformationRow is a CRC region placed at a page offset in the information-row address
 * space.
 */
using System;
using System.Collections.Generic;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;

namespace AlgoIssiIs25
{
    // What the IS25 drivers share: their register defaults and masks, regions and operations
    public abstract class AlgoIs25 : BaseAlgo
    {
        public byte StatusRegisterInitValue { get; set; }
        public byte FunctionRegisterInitValue { get; set; }
        public byte FunctionRegisterMask { get; set; }
        public byte BankAddressRegisterMask { get; set; }
        public byte[] AutoBootRegisterMask { get; set; }
        public bool QuadDefault { get; set; }
        public string AdapterListString { get; set; }
        public string PartNamesString { get; set; }

        public AlgoFpgaApiv04 FpgaApiV04 { get; set; }
        public AlgoIs25AlgorithmSettings Parameters { get; set; }
        public FlashOperationCrc32 FlashCrc32 { get; set; }
        public AlgoIs25InformationRow InformationRow1 { get; set; }
        public AlgoIs25InformationRow InformationRow2 { get; set; }
        public AlgoIs25InformationRow InformationRow3 { get; set; }
        public AlgoIs25InformationRow InformationRow4 { get; set; }
        public IRun EraseOperation { get; set; }
    }

    [Serializable]
    public class AlgoIs25AlgorithmSettings : AlgorithmSettings
    {
        public AlgoIs25AlgorithmSettings(BaseAlgo algo)
        {
        }

        // Set by Init
        public int OtpPageSize { get; set; }
        public byte StatusRegisterDefaultValue { get; set; }
        /// <summary>
        /// Only the bits set here are compared after the status register is written, by both the
        /// clear and the set operations; other bits may read back differently without failing.
        /// </summary>
        public byte StatusRegisterMask { get; set; }
        public byte FunctionRegisterMask { get; set; }
        /// <summary>
        /// When true, the Erase operation also erases all four information rows after the chip
        /// erase.
        /// </summary>
        public bool InformationRowErasable { get; set; }
        public byte ReadRegisterMask { get; set; }
        public byte ExtReadRegisterMask { get; set; }
        /// <summary>
        /// Its length is how many bytes the AutoBoot operation reads, parses in Put and compares.
        /// Because that operation starts from four zero bytes and indexes this mask by their
        /// positions, the mask needs at least four bytes.
        /// </summary>
        public byte[] AutoBootRegisterMask { get; set; }
        public bool QuadDefault { get; set; }
        public byte PpbRegisterMask { get; set; }
        public byte BankAddressRegisterMask { get; set; }

        // Device report, reset by CollectDeviceInfo
        public byte[] UniqueId { get; set; } = new byte[16];
        /// <summary>
        /// One-byte arrays, so the status register callbacks write element 0 in place.
        /// </summary>
        public byte[] StatusRegisterBeforeProgramming { get; set; } = new byte[1];
        public byte[] StatusRegisterAfterProgramming { get; set; } = new byte[1];
        public byte FunctionRegisterBeforeProgramming { get; set; }
        public byte FunctionRegisterAfterProgramming { get; set; }
        public byte ReadRegisterBeforeProgramming { get; set; }
        public byte ReadRegisterAfterProgramming { get; set; }
        public byte ExtReadRegisterBeforeProgramming { get; set; }
        public byte ExtReadRegisterAfterProgramming { get; set; }
        public byte BankAddressRegisterBeforeProgramming { get; set; }
        public byte BankAddressRegisterAfterProgramming { get; set; }
        /// <summary>
        /// The AutoBoot and ASP callbacks replace these arrays with the bytes read, so after a run
        /// their length is the mask length, not necessarily the initial size.
        /// </summary>
        public byte[] AutoBootRegBeforeProgramming { get; set; } = new byte[4];
        public byte[] AutoBootRegAfterProgramming { get; set; } = new byte[4];
        public byte[] AspRegBeforeProgramming { get; set; } = new byte[2];
        public byte[] AspRegAfterProgramming { get; set; } = new byte[2];
        /// <summary>
        /// The Password and PPB Settings operations overwrite these two texts; they keep these
        /// defaults only when those operations do not run.
        /// </summary>
        public string PasswordProtected { get; set; } = "Password is NOT Protected";
        public string PpbSettingsAfterProgramming { get; set; } = "NOT ENABLED";
    }

    public enum Is25StatusRegisterBits : byte
    {
        QE = 0x40
    }

    // An information row: a region that starts pageOffset pages into the information row address space
    public class AlgoIs25InformationRow : FlashOperationCrc32
    {
        public AlgoIs25InformationRow(string name, long numPages, IDictionary<string, string> attributes, IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings settings,
            SQspiCommandParameters read, SQspiCommandParameters write, long pageOffset = 0)
            : base(name, numPages, attributes, api, settings, read, read, write)
        {
            // The region starts pageOffset whole pages in. For example, an offset of 16 with
            // 256-byte pages gives 16 × 256 = 0x1000.
            StartAddress = pageOffset * settings.PageSize;
        }
    }
}
