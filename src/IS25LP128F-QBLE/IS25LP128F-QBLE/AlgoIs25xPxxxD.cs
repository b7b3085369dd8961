/*
 * Describes one ISSI serial NOR flash part to the programmer framework and turns a job request
 * into a queue of device operations. The constructor fills in fixed part data and builds the
 * register help text. Init then builds one shared settings object and hands it, with the same FPGA
 * API, to every memory region and every pre- and post-region operation, so Init must run before
 * the queue or report methods are used. ConstructOperationQueue picks pre-region operations by
 * their position in the lists Init filled, adds blank, erase and program or verify steps from the
 * job enums, then appends post-region operations. CollectDeviceInfo reads the values left in the
 * shared settings, logs them as JSON and resets them for the next device.
 */
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using AlgoIssiIs25;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace AlgoIssiIs25xPxxD
{
    /// <summary>
    /// Adds no device commands of its own: every flash access made by this class goes through the
    /// region and operation objects built in Init.
    /// </summary>
    public class AlgoIs25xPxxxD : AlgoIs25
    {
        /// <summary>
        /// Order matters in this constructor, because later lines read values set by earlier ones,
        /// such as DriverId and the conditional footnote sections.
        /// </summary>
        public AlgoIs25xPxxxD()
        {
            Name = "ISSI IS25xPxxD support";
            DriverFeature =
                "Unique ID reporting, Sec Information Rows, Register Support: " +
                "Status, Function, Read, ExtRead, AutoBoot, Advanced Sector Protection, PPB, Password, Bank Address";
            Keywords = "Serial IS25 NOR Flash";

            ReleaseStatus = DriverReleaseStatus.InReview;
            AlgoTypeVersion = 1;
            Version = 0x00;
            AlgoFlavor = 0x00;
            DeviceId = 0x926C;
            MemorySize = "128-MBit";
            Manufacturer = ManufacturerList.Issi;
            DeviceMenuName = "IS25LP128F-QBLE";
            DevicePackage = "SO8";
            // Comma-separated list; Init turns it into AdapterIds, just as it turns
            // PartNamesString into PartNames, so both strings must be set before Init runs.
            AdapterListString = "130104,330104";
            // NumUserPages times PageSize gives the flash size used for the PPB register count
            // further down, and the value 0x10000 also decides that the bank segment footnote line
            // is left out.
            NumUserPages = 0x10000;
            IoVoltage = VoltageLevel.VCCIO_3_30V;
            // CollectDeviceInfo reports byte 0 as the manufacturer ID and bytes 1 and 2, separated
            // by a space, as the device ID, so this array needs at least three bytes.
            ChipId = new byte[] { 0x9D,0x60,0x18 };
            PartNamesString = "IS25LP128F-QBLE,IS25LP128F-QBLA3";
            // Used twice in Init: ORed with the QE flag for the pre-programming status clear, and
            // passed as-is to the post-region status register operation.
            StatusRegisterInitValue = 0x40;
            // Bit 0 is set here, which selects the permanently-disabled RESET# wording in the
            // footnotes below.
            FunctionRegisterInitValue = 0x01;
            // Four bytes, one for each byte of the 32-bit AutoBoot register shown in the
            // footnotes; passed unchanged into the settings object in Init.
            AutoBootRegisterMask = new byte[] { 0x00, 0xFF, 0xFF, 0xFF };
            BankAddressRegisterMask = 0x80;
            // Chooses the footnote wording for status bit 6 and is also passed into the settings
            // object in Init.
            QuadDefault = true;

            // Must follow the DeviceId, Version, AlgoTypeVersion and AlgoFlavor assignments, since
            // it reads their current values; moving it higher would compute the ID from default
            // values.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // Timeouts are in milliseconds, 3000 ms for initialisation and 500 ms for busy
            // polling, and both go into the settings object in Init.
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            // Passed to the settings object in Init along with DataWidth and DataMode, which this
            // class does not set.
            ClockSpeed = ClockFrequency.AdapterClk100MHz;

            // Help text is built in register order with CRLF line breaks; some sections depend on
            // QuadDefault, FunctionRegisterInitValue and NumUserPages, so those must be assigned
            // before this point.
            FootNotes =
                "Device Register description:\r\n" +
                "Status Register:\r\n" +
                "  Bit        Name                                       Settings:    \r\n" +
                "   7         Status Register Write Disable              0: Not Write-Protected (Default), 1: Write-Protected";
            // QuadDefault is true for this part, so the fixed "cannot be changed" line is the one
            // that appears.
            if(QuadDefault)
            {
                FootNotes +=
                    "\r\n   6         Quad Enable                                1: Enabled (Default) (cannot be changed)";
            }
            else
            {
                FootNotes +=
                    "\r\n   6         QE - Quad Bit                              0: Disabled (Default), 1: Enabled";
            }

            FootNotes +=
                "\r\n  5-2        BP[3:0]                                    See Protected Area table";

            FootNotes += "\r\n\r\nFunction Register\r\n" +
                         "  Bit        Name                                       Settings:    \r\n" +
                         "   7         IRL3 - Lock the Info Row                   0: IRow3 can be programmed (Default), 1: IR can not be programmed (OTP)\r\n" +
                         "   6         IRL2 - Lock the Info Row                   0: IRow2 can be programmed (Default), 1: IR can not be programmed (OTP)\r\n" +
                         "   5         IRL1 - Lock the Info Row                   0: IRow1 can be programmed (Default), 1: IR can not be programmed (OTP)\r\n" +
                         "   4         IRL0 - Lock the Info Row                   0: IRow0 can be programmed (Default), 1: IR can not be programmed (OTP)\r\n" +
                         "   1         Top/Bottom Selection (TBS)                 0: Top (Default), 1: Bottom (OTP)";

            // 0x01 & 0x01 equals 0x01, so with the current init value the RESET# line reads as
            // permanently disabled; clearing bit 0 of the init value would switch to the
            // default-enabled wording.
            if((FunctionRegisterInitValue & 0x01) == 0x01)
            {
                FootNotes +=
                    "\r\n   0         Dedicated RESET# Disable Bit               1: Dedicated RESET# disabled (Permanently Disabled)";
            }
            else
            {
                FootNotes +=
                    "\r\n   0         Dedicated RESET# Disable Bit               0: Dedicated RESET# enabled (Default), 1: Dedicated RESET# disabled (OTP)";
            }

            FootNotes += "\r\n\r\nRead Register\r\n" +
                            "  Bit        Name                                       Settings:    \r\n" +
                            "   7         HOLD#/Reset#                               0: HOLD# pin is selected, 1: RESET# pin is selected\r\n" +
                            "  6-3        Dummy Cycles                               Number of Dummy cycles\r\n" +
                            "   2         Burst Length Enable                        0: Disabled (Default), 1: Enabled\r\n" +
                            "  1-0        Burst Length                               00: 8Bytes (Default), 01: 16Bytes, 10: 32Bytes, 11: 64Bytes";

            FootNotes += "\r\n\r\nExtended Read Register\r\n" +
                         "  Bit        Name                                       Settings:    \r\n" +
                         "  7-5        Output Drive Strength                      111: 50% (Default)\r\n" +
                         "   4         Reserved - will read as 1 ";

            FootNotes += "\r\n\r\nAutoBoot Register\r\n" +
                            "  Bit        Name                                       Settings:\r\n" +
                            " 31-5        AutoBoot Start Address\r\n" +
                            "  4-1        AutoBoot Start Delay\r\n" +
                            "   0         AutoBoot Enable                            0: Disabled (Default), 1: Enabled";

            FootNotes += "\r\n\r\nBank Address Register\r\n" +
                            "  Bit        Name                                       Settings:    \r\n" +
                            "   7         3-Byte or 4-Byte Addressing                0: 3-Byte (Default), 1: 4-Byte";
            // The segment-select line appears only for 0x20000 pages; with 0x10000 pages here it
            // is skipped.
            if (NumUserPages == 0x20000)
            {
                FootNotes +=
                    "\r\n   0         128 MB segment selection (3-byte)          0: Lower Segment (Default), 1: Upper Segment";
            }

            FootNotes += "\r\n\r\nAdvanced Sector/Block Protection Register\r\n" +
                            "  Bit        Name                                       Settings:    \r\n" +
                            "  15         Top Bottom Selection                       0: High Address (OTP), 1: Low Address (Default)\r\n" +
                            " 14-3        Reserved - will read as 1\r\n" +
                            "   2         Password Protection Mode Lock              0: Enabled (OTP), 1: Disabled (Default)\r\n" +
                            "   1         Persistent Protection Mode Lock            0: Enabled (OTP), 1: Disabled (Default)\r\n" +
                            "   0         Reserved - will read as 1";

            FootNotes += "\r\n\r\nPassword Register\r\n" +
                            "  Bit        Name                                       Settings:    \r\n" +
                            "  63-0       PSWD - 64 bit hidden password              64-bit Password (OTP)";

            FootNotes += "\r\n\r\nPPB Register Register\r\n" +
                            "  Bit        Name                                       Settings:    \r\n" +
                            "  7-0        Protect Read or Program per sector         00 = Protects sector addressed by RDPPB/PGPPB command from program or erase operations\r\n" +
                            "                                                        FF = Not protecting addressed by RDPPB/PGPPB command sector from program or erase operations (Default)";

            // The count depends on the total byte size, PageSize times NumUserPages, and is used
            // here only to print the valid index range.
            long numPpbRegisters = AlgoIs25PPBSettings.PpbRegistersCount(PageSize * NumUserPages);
            FootNotes += "\r\n\r\nSoftware Write Protection:\r\n" +
                         "    The device provides two kinds of software write protection, Block Protection bits (BP3, BP2, BP1, BP0)\r\n" +
                         "    and Advanced Sector/Block Protection (ASP). When Block Protection is enabled (i.e., any BP3-0 are set to “1”),\r\n" +
                         "    Advanced Sector/Block Protection (ASP) can still be used to protect sectors/blocks not protected by the Block Protection scheme.\r\n" +
                         "    \r\n" +
                         "    Warning: ASP and Block Protection should not be used concurrently. Use one or the other, but not both.\r\n" +
                         "    In the case that both ASP and Block Protection are used on the same sector/block the logical OR of ASP and Block Protection is used.";
            FootNotes += "\r\n\r\nAdvanced Sector Protection:\r\n" +
                         "    There can only be one protection mode lock chosen. An attempt to program in both modes results in programming failure and the operation will abort.\r\n\r\n" +
                         "    In the devices default state a Persistent Protection bit register is assigned to each 4KB sector in the BOTTOM 128KB's of memory\r\n" +
                         "    and to each 64KB block in the remaining memory. However if the TBPARM bit is set to 0 then a Persistent Protection bit register is assigned\r\n" +
                         "    to each 4KB sector in the TOP 128KB's of memory and to each 64KB block in the remaining memory\r\n" +
                         "\r\n" +
                         "    PPB registers default to 0xFF\r\n" +
                         "    Setting the PPB register of a sector/block to 0x00 will protect the data in that sector/block from modification.";
            // The parentheses make the subtraction happen before string concatenation, so a count
            // of N prints as "indexed 0 - N-1"; without them the expression would not compile.
            FootNotes += "\r\n    This device has " + numPpbRegisters + " PPB registers, indexed 0 - " + (numPpbRegisters - 1);
            FootNotes += "\r\n\r\n    To set a single PPB register, enter its index\r\n" +
                         "    Example: To set PPB at index 13, enter 13\r\n";
            FootNotes += "\r\n    To set a range of PPB registers, separate the low and high register indexes with a hyphen\r\n" +
                         "    Example: To set PPB at indexes 3 - 17, enter 3-17";
            FootNotes += "\r\n\r\n    To specify multiple indexes or ranges, separate the indexes or ranges with a comma\r\n" +
                         "    Example: To set PPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";

            PinResourceFilter = new[]
            {
                "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", "EX18&SKIP"

            };

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Every object created here receives the same FpgaApiV04 and Parameters instances, so the
        /// values stored in Parameters during a run are the ones CollectDeviceInfo later reports.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // The "as" cast gives null if FpgaApi is not an AlgoFpgaApiv04, and that null would
            // then be passed to every region and operation below.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // These command descriptors are shared: the dual read, quad read and quad page program
            // go to the flash region, and the information-row read/write pair goes to all four
            // information rows.
            var qspiReadDual = new SQspiCommandParameters("Read Dual", 0x3C, 1, 1, 2, 4, 0, 8);
            var qspiReadQuad = new SQspiCommandParameters("Read Quad", 0x6C, 1, 1, 4, 4, 0, 8);
            var qspiProgramPages = new SQspiCommandParameters("Page Programming Quad", 0x34, 1, 1, 4, 4, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);

            var qspiReadInformationRow = new SQspiCommandParameters("Verify Information Row", 0x68, 1, 1, 1, 3, 0, 8);
            var qspiWriteInformationRow = new SQspiCommandParameters("Write Information Row", 0x62, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);

            // Must be built before any region or operation, since each constructor below takes it.
            // StatusRegisterMask 0xFC keeps bits 7-2, FunctionRegisterMask 0xF3 keeps bits 7-4 and
            // 1-0, and ExtReadRegisterMask 0xE0 keeps bits 7-5, matching the fields the footnotes
            // list for those registers.
            Parameters = new AlgoIs25AlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,
                ChipId = ChipId,
                BlankState = BlankState,
                OtpPageSize = 0x100, //HardCoded 256 bytes for this chip
                StatusRegisterDefaultValue = StatusRegisterInitValue,
                StatusRegisterMask = 0xFC,
                FunctionRegisterMask = 0xF3,
                InformationRowErasable = true,
                ReadRegisterMask = 0xFF,
                ExtReadRegisterMask = 0xE0,
                AutoBootRegisterMask = AutoBootRegisterMask,
                QuadDefault = QuadDefault,
                PpbRegisterMask = 0xFF,
                BankAddressRegisterMask = BankAddressRegisterMask
            };

            // Empty dictionary, so no extra enabled parameters are given to the flash region.
            IDictionary<string, string> enabledParameters = new Dictionary<string, string>();
            // The region spans NumUserPages pages and receives the dual read, quad read and quad
            // program descriptors in that order.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, enabledParameters, FpgaApiV04, Parameters,
                qspiReadDual, qspiReadQuad, qspiProgramPages);
            // Regions are added flash first, then information rows 1 to 4, and that is their order
            // in MemoryRegions.
            MemoryRegions.Add(FlashCrc32);

            IDictionary<string, string> infoRowEnabledParameters = new Dictionary<string, string>();
            // The four information rows share one empty parameter dictionary and the same
            // read/write descriptors. They differ only in the last argument, 0x00, 0x10, 0x20 and
            // 0x30, which steps by 0x10.
            InformationRow1 = new AlgoIs25InformationRow("Information Row 1", 0x1,
                infoRowEnabledParameters, FpgaApiV04, Parameters,
                qspiReadInformationRow, qspiWriteInformationRow, 0x00);
            MemoryRegions.Add(InformationRow1);
            InformationRow2 = new AlgoIs25InformationRow("Information Row 2", 0x1,
                infoRowEnabledParameters, FpgaApiV04, Parameters,
                qspiReadInformationRow, qspiWriteInformationRow, 0x10);
            MemoryRegions.Add(InformationRow2);
            InformationRow3 = new AlgoIs25InformationRow("Information Row 3", 0x1,
                infoRowEnabledParameters, FpgaApiV04, Parameters,
                qspiReadInformationRow, qspiWriteInformationRow, 0x20);
            MemoryRegions.Add(InformationRow3);
            InformationRow4 = new AlgoIs25InformationRow("Information Row 4", 0x1,
                infoRowEnabledParameters, FpgaApiV04, Parameters,
                qspiReadInformationRow, qspiWriteInformationRow, 0x30);
            MemoryRegions.Add(InformationRow4);

            //Add Operation
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // The order of these adds matters: ConstructOperationQueue fetches them by index, with
            // 0 the ID check, 1 the unique ID read, 2 the info-row protection check and 3 to 6 the
            // clear steps. Inserting or reordering an add changes which operation runs.
            PreRegionOperations.Add(new AlgoIs25IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoIs25ReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoIs25CheckInfoRowProtection(FpgaApiV04, Parameters));
            // The clear value is the status init value with the QE flag ORed in, so this step
            // keeps the QE bit set.
            PreRegionOperations.Add(new AlgoIs25ClearStatusRegister(FpgaApiV04, Parameters, (byte) (StatusRegisterInitValue | (byte) Is25StatusRegisterBits.QE)));
            PreRegionOperations.Add(new AlgoIs25xPxxDClearNonVolatileRegisters(FpgaApiV04, Parameters, 0x00, 0xF0));
            PreRegionOperations.Add(new AlgoIs25ClearBankAddressRegister(FpgaApiV04, Parameters, 0x00));
            PreRegionOperations.Add(new AlgoIs25ClearPpb(FpgaApiV04, Parameters, true));


            // Post-region operations are queued in this order after the regions; a job flow queues
            // only the enabled ones, while a read flow queues all of them.
            PostRegionOperations.Add(new AlgoIs25StatusRegister(FpgaApiV04, Parameters, StatusRegisterInitValue));
            PostRegionOperations.Add(new AlgoIs25FunctionRegister(FpgaApiV04, Parameters, FunctionRegisterInitValue));
            PostRegionOperations.Add(new AlgoIs25ReadRegister(FpgaApiV04, Parameters, 0x00));
            // 0xE0 sets bits 7-5, the 111 default drive strength that the footnote gives for the
            // extended read register.
            PostRegionOperations.Add(new AlgoIs25ExtReadRegister(FpgaApiV04, Parameters, 0xE0));
            PostRegionOperations.Add(new AlgoIs25AutoBootRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoIs25BankAddressRegister(FpgaApiV04, Parameters, 0x00));
            PostRegionOperations.Add(new AlgoIs25PPBSettings(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoIs25PasswordRegister(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoIs25TopBottomSelection(FpgaApiV04, Parameters));
            PostRegionOperations.Add(new AlgoIs25AspRegister(FpgaApiV04, Parameters));

            // Erase is queued only when the BCE choice in ConstructOperationQueue is 1, 3 or 4.
            EraseOperation = new AlgoIs25Erase(FpgaApiV04, Parameters, 1);
        }

        /// <summary>
        /// Reads the values gathered in Parameters during the run, logs them as one JSON line and
        /// then resets them, so a second call without a new run reports the reset defaults.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            string dutString = DutId.ToString("X2");
            string chipIdString = Parameters.ChipId[0].ToString("X2");
            string mfgDevString = Parameters.ChipId[1].ToString("X2") + " " + Parameters.ChipId[2].ToString("X2");
            string uniqueIdString = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
            // Only the first byte of each status register array is reported.
            string statusRegisterBeforeProgRegString = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.StatusRegisterBeforeProgramming[0] });
            string statusRegisterAfterProgRegString = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.StatusRegisterAfterProgramming[0] });
            string functionRegisterBeforeProgRegString = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.FunctionRegisterBeforeProgramming });
            string functionRegisterAfterProgRegString = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.FunctionRegisterAfterProgramming });
            string readRegisterBeforeProgRegString = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.ReadRegisterBeforeProgramming });
            string readRegisterAfterProgRegString = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.ReadRegisterAfterProgramming });
            string extReadRegisterBeforeProgRegString = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.ExtReadRegisterBeforeProgramming });
            string extReadRegisterAfterProgRegString = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.ExtReadRegisterAfterProgramming });
            string autoBootRegBeforeProgRegString = FpgaApi.CreateStringFromBuffer("", Parameters.AutoBootRegBeforeProgramming);
            string autoBootRegAfterProgRegString = FpgaApi.CreateStringFromBuffer("", Parameters.AutoBootRegAfterProgramming);
            string bankAddressRegBeforeProgRegString = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.BankAddressRegisterBeforeProgramming });
            string bankAddressRegAfterProgRegString = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.BankAddressRegisterAfterProgramming });
            string passwordProtectedString = Parameters.PasswordProtected;
            string aspRegBeforeProgRegString = FpgaApi.CreateStringFromBuffer("", Parameters.AspRegBeforeProgramming);
            string aspRegAfterProgRegString = FpgaApi.CreateStringFromBuffer("", Parameters.AspRegAfterProgramming);
            string ppbSettingsAfterProgramming = Parameters.PpbSettingsAfterProgramming;
            // X8 pads to eight hex digits, so 0x1000 programmed bytes becomes 00001000.
            string programmedBytesString = Parameters.ProgrammedBytes.ToString("X8");

            // Property names of the anonymous type become the JSON keys, so renaming one changes
            // the logged output. Each value has trailing spaces trimmed, and the PPB list also
            // drops a trailing comma.
            var results = new
            {
                Die_ID = dutString.TrimEnd(' '),
                Device_ID = mfgDevString.TrimEnd(' '),
                Manufacturer_ID = chipIdString.TrimEnd(' '),
                Unique_ID = uniqueIdString.TrimEnd(' '),
                Status_Register_Before_Programming = statusRegisterBeforeProgRegString.TrimEnd(' '),
                Status_Register_After_Programming = statusRegisterAfterProgRegString.TrimEnd(' '),
                Function_Register_Before_Programming = functionRegisterBeforeProgRegString.TrimEnd(' '),
                Function_Register_After_Programming = functionRegisterAfterProgRegString.TrimEnd(' '),
                Read_Register_Before_Programming = readRegisterBeforeProgRegString.TrimEnd(' '),
                Read_Register_After_Programming = readRegisterAfterProgRegString.TrimEnd(' '),
                ExtRead_Register_Before_Programming = extReadRegisterBeforeProgRegString.TrimEnd(' '),
                ExtRead_Register_After_Programming = extReadRegisterAfterProgRegString.TrimEnd(' '),
                AutoBoot_Register_Before_Programming = autoBootRegBeforeProgRegString.TrimEnd(' '),
                AutoBoot_Register_After_Programming = autoBootRegAfterProgRegString.TrimEnd(' '),
                Bank_Address_Register_Before_Programming = bankAddressRegBeforeProgRegString.TrimEnd(' '),
                Bank_Address_Register_After_Programming = bankAddressRegAfterProgRegString.TrimEnd(' '),
                Password_Protected = passwordProtectedString.TrimEnd(' '),
                ASP_Register_Before_Programming = aspRegBeforeProgRegString.TrimEnd(' '),
                ASP_Register_After_Programming = aspRegAfterProgRegString.TrimEnd(' '),
                PPB_Register_After_Programming = ppbSettingsAfterProgramming.TrimEnd(' ').TrimEnd(','),
                Programmed_Bytes = programmedBytesString.TrimEnd(' '),
                Failures = Parameters.Failures.TrimEnd(' '),
            };

            // Serialized as an object with a results member and an empty NoJson member; the empty
            // object still produces the NoJson key.
            var noJson = new { };
            var algoResults = Newtonsoft.Json.JsonConvert.SerializeObject(new { results = results, NoJson = noJson });

            BaseAlgo.Logger.Info("{0}", algoResults);

            // The reset happens only after serialization and logging; moving it earlier would log
            // cleared values. Array.Clear throws on a null array, so each of these arrays must
            // exist.
            Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
            Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
            Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
            Parameters.FunctionRegisterBeforeProgramming = 0x00;
            Parameters.FunctionRegisterAfterProgramming = 0x00;
            Parameters.ReadRegisterBeforeProgramming = 0x00;
            Parameters.ReadRegisterAfterProgramming = 0x00;
            Parameters.ExtReadRegisterBeforeProgramming = 0x00;
            Parameters.ExtReadRegisterAfterProgramming = 0x00;
            Array.Clear(Parameters.AutoBootRegBeforeProgramming, 0, Parameters.AutoBootRegBeforeProgramming.Length);
            Array.Clear(Parameters.AutoBootRegAfterProgramming, 0, Parameters.AutoBootRegAfterProgramming.Length);
            Parameters.BankAddressRegisterBeforeProgramming = 0x00;
            Parameters.BankAddressRegisterAfterProgramming = 0x00;
            // String fields go back to fixed default text rather than to empty, so the next report
            // shows this text unless something sets them again.
            Parameters.PasswordProtected = "Password is NOT Protected";
            Array.Clear(Parameters.AspRegBeforeProgramming, 0, Parameters.AspRegBeforeProgramming.Length);
            Array.Clear(Parameters.AspRegAfterProgramming, 0, Parameters.AspRegAfterProgramming.Length);
            Parameters.PpbSettingsAfterProgramming = "NOT ENABLED";
            Parameters.ProgrammedBytes = 0x00;
            Parameters.Failures = "None";

            // Returns the same JSON string that was logged.
            return algoResults;
        }

        /// <summary>
        /// Returns a new queue on each call and also sets Parameters.JobOperation, which every
        /// operation sharing Parameters can read. It indexes PreRegionOperations directly, so Init
        /// must have filled that list first.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var queue = new Queue<DriverOperation>();

            // A JobProcessEnum value of 0 means program, and any other value means verify.
            var operationChoice = Convert.ToInt32(JobProcessEnum);
            if (type == ExecutionFlowType.JobFlow)
            {
                Parameters.JobOperation = operationChoice == 0 ?
                    JobOperation.Program : JobOperation.Verify;

                //queue the precondition operations
                queue.Enqueue(new DriverOperation(DriverOperationType.IssueOperation, PreRegionOperations[0], null));
                // The ID check and unique-ID read always come first in a job flow, for program and
                // verify alike.
                queue.Enqueue(new DriverOperation(DriverOperationType.IssueOperation, PreRegionOperations[1], null));

                // Only programming queues the info-row protection check and the clear steps at
                // indexes 2 to 6; verify skips them.
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.IssueOperation, PreRegionOperations[2],
                        null));
                    queue.Enqueue(new DriverOperation(DriverOperationType.IssueOperation, PreRegionOperations[3],
                        null));
                    queue.Enqueue(new DriverOperation(DriverOperationType.IssueOperation, PreRegionOperations[4],
                        null));
                    queue.Enqueue(new DriverOperation(DriverOperationType.IssueOperation, PreRegionOperations[5],
                        null));
                    queue.Enqueue(new DriverOperation(DriverOperationType.IssueOperation, PreRegionOperations[6],
                        null));
                }

                // BCE choice 4 queues blank check, erase and erase verify; 3 queues erase and
                // erase verify; 1 queues erase only; 2 queues erase verify only; any other value,
                // such as 0, queues none of them.
                var bceChoice = Convert.ToInt32(JobBceProcessEnum);
                if (bceChoice == 4)
                    queue.Enqueue(new DriverOperation(DriverOperationType.Blank, null, enabledRegions));

                if (bceChoice == 4 || bceChoice == 3 || bceChoice == 1)
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));

                if (bceChoice == 4 || bceChoice == 3 || bceChoice == 2)
                    queue.Enqueue(new DriverOperation(DriverOperationType.EraseVerify, null, enabledRegions));

                // With no enabled regions, a job still runs its pre-region, erase and post-region
                // steps but skips program or verify.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    switch (Parameters.JobOperation)
                    {
                        case JobOperation.Program:
                            // Prepare is queued before Program for the same regions.
                            queue.Enqueue(new DriverOperation(DriverOperationType.Prepare, null, enabledRegions));
                            queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            break;
                        case JobOperation.Verify:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.ReadFlow)
            {
                // A read flow overrides JobOperation whatever JobProcessEnum holds, and runs only
                // the ID check before reading.
                Parameters.JobOperation = JobOperation.Read;

                queue.Enqueue(new DriverOperation(DriverOperationType.IssueOperation, PreRegionOperations[0], null));
                // Unlike the job flow, a read with no enabled region is an error and throws a
                // ViperException instead of returning a queue.
                if (enabledRegions != null && enabledRegions.Length > 0)
                    queue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                else
                    throw new ViperException(ErrorCodes.SystemError, "ConstructOperationQueue has been called without a region enabled.");
            }

            // Appended for any flow type; for a type other than job or read flow, only the enabled
            // post operations end up in the queue and JobOperation keeps its previous value.
            foreach (var postRegionOperation in PostRegionOperations)
            {
                // A read flow queues every post operation whether it is enabled or not, while a
                // job flow queues only the enabled ones.
                if (postRegionOperation.Enabled || type == ExecutionFlowType.ReadFlow)
                    queue.Enqueue(new DriverOperation(DriverOperationType.IssueOperation, postRegionOperation, null));
            }

            return queue;
        }

        /// <summary>
        /// Image sizes are stored from MemoryRanges first, then every operation list is validated;
        /// the result and any errors come from ValidateOperations.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            StoreCurrentImageSizes(MemoryRanges);
            // Passes both sets of pre- and post-region lists, though this class fills only the
            // first set of each.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
