/*
 * Describes one serial NOR flash device to the programming framework and builds the work run
 * against it. The constructor sets fixed device data, timing, pin resources and a register help
 * text whose wording depends on QuadDefault and FunctionRegisterInitValue. Init turns those values
 * into one shared Parameters object, then builds the flash region, four information-row regions
 * and ordered lists of pre-region and post-region operations, all holding that object and the same
 * FPGA API reference. ConstructOperationQueue takes items from those lists by their position to
 * build the queue for a test or read flow. CollectDeviceInfo reads the results kept in Parameters,
 * logs and returns them as JSON, and then resets them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoApi;
using AlgoFoundation;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoIssiIs25;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

namespace AlgoIssiIs25xPxxD
{
    //=======================================================================================================================
    //                    AlgoIs25xP64D  Class 
    //=======================================================================================================================
    public class AlgoIs25xP64D : AlgoIs25
    {
        /// <summary>
        /// Sets only fixed device values here; regions and operations are built later in Init,
        /// because they need the FPGA API and the settings object that Init creates.
        /// </summary>
        public AlgoIs25xP64D()                 //constructor
        {
            //Description
            Name =                  "ISSI IS25xP64D support";            // Name is not required for a custom algo
            // Free text shown to the user; nothing in this class parses it, so it can be edited
            // without changing behaviour.
            DriverFeature =         "Unique ID reporting, Sec Information Rows, Register Support: Status, Function, Read, ExtRead, AutoBoot, Advanced Sector Protection, PPB, Password";            // Driver Feature Shown in Module Manager

            // Keywords are a single space-separated string, kept as one property value.
            Keywords =              "Serial IS25 NOR Flash";
            ReleaseStatus =         DriverReleaseStatus.Production;

            // AlgoTypeVersion, Version, AlgoFlavor and DeviceId all feed CalculateDriverId below,
            // so changing any one of them changes the DriverId of this driver.
            AlgoTypeVersion =       1;
            Version =               2;
            AlgoFlavor =            0x00;
            DeviceId =              0x3863;
            // MemorySize is display text only; the byte count used for regions and PPB indexing
            // comes from PageSize and NumUserPages instead.
            MemorySize =            "64-MBit";              // keep the capital "M" and "B" letters in "MBit"

            Manufacturer =          ManufacturerList.Issi;
            DeviceMenuName =        "IS25WP064D-JBLE";          // Shown when user has to select the device if multiple are supported with one driver

            DevicePackage =         "SO8";                      // Package, in AAXXNN format (AA=package type, XX=package width, NN=lead/ball count), use ‘XX’ if not applicable - ex, BGA105, SO08, DO04, QFP32, BOARD
            // Comma-separated adapter numbers; Init parses this string into AdapterIds, so the
            // separator and digits must stay in that form.
            AdapterListString =     "130104,330104";
            // The number of pages in the main flash region; Init passes it to FlashOperationCrc32,
            // and the PPB register count in the help text is derived from PageSize times this
            // value.
            NumUserPages =          32768;
            IoVoltage =             VoltageLevel.VoltageLevel180;           // Driver AlgoFlavor0 Supported voltage 1.8v (or 1.65V-3.6V)

            // Three ID bytes handed to the settings object in Init; CollectDeviceInfo prints the
            // first byte on its own and the last two bytes together as one field.
            ChipId =                new byte[] { 0x9D, 0x70, 0x17 };
            // Parsed in Init into PartNames, so the names must stay comma-separated.
            PartNamesString =       "IS25WP064D-JBLE,IS25WP064D-JBLA3";
            // Also used in Init: the post-region status step writes this value, and the pre-region
            // clear step ORs the QE bit into it, so with 0x00 the clear value is the QE bit alone.
            StatusRegisterInitValue = 0x00;
            // Bit 0 is tested further down to choose the RESET# help line; with 0x01, 0x01 & 1
            // equals 1, so the "Permanently Disabled" text is used.
            FunctionRegisterInitValue = 0x01;
            // 0xF3 is binary 1111 0011, so bits 7 to 4 and bits 1 and 0 are selected, the same
            // bits the Function Register help text lists.
            FunctionRegisterMask = 0xF3;
            // Four mask bytes, one per byte of the 32-bit AutoBoot register described in the help
            // text (bits 31 to 0).
            AutoBootRegisterMask = new byte[] { 0x00, 0x7F, 0xFF, 0xFF };
            // Must be assigned before the FootNotes code below, which reads it to choose the text
            // for status bit 6; with false the "not Quad Enabled" line is used.
            QuadDefault =            false;

            // Computed only after every input is assigned; moving this line above those
            // assignments would compute the id from unset values.
            DriverId =              CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            //Timing  
            InitTimeoutMs =         3000;
            // Passed to the settings object in Init alongside InitTimeoutMs; EraseTimeoutMs is not
            // set in this constructor.
            BusyTimeoutMs =         500;
            // Passed into Parameters in Init, where all region and register operations read it.
            ClockSpeed =            ClockFrequency.ClockFreq5MHz;

            // FootNotes is built step by step, and the order of the appends is the order of the
            // sections in the displayed help text.
            FootNotes =             "Device Register description:\r\nStatus Register:\r\n  Bit        Name                                       Settings:    \r\n   7         Status Register Write Disable              0: Not Write-Protected (Default), 1: Write-Protected";
            // Branches on a value set earlier in this constructor; if QuadDefault were assigned
            // below this point, the help text would not match the driver setting.
            if (QuadDefault)
            {
                // Chosen only when QuadDefault is true; with the current false setting this line
                // is not added.
                FootNotes +=        "\r\n   6         Quad Enable                                1: Enabled (Default) (cannot be changed)";
            }
            else
            {
                // Taken for the current setting, QuadDefault = false.
                FootNotes +=        "\r\n   6         QE - Quad Bit                              0: not Quad Enabled (Default), 1: Quad Enabled";
            }
            // BP[3:0] sits in bits 5 to 2, which together with bits 7 and 6 are the bits kept by
            // the 0xFC status mask set in Init.
            FootNotes +=            "\r\n  5-2        BP[3:0]                                    See Protected Area table";
            // The function register text lists bits 7 to 4, 1 and 0, matching the bits set in
            // FunctionRegisterMask (0xF3).
            FootNotes +=            "\r\n\r\nFunction Register\r\n  Bit        Name                                       Settings:    \r\n   7         IRL3 - Lock the Info Row                   0: IRow3 can be programmed (Default), 1: IR can not be programmed (OTP)\r\n   6         IRL2 - Lock the Info Row                   0: IRow2 can be programmed (Default), 1: IR can not be programmed (OTP)\r\n   5         IRL1 - Lock the Info Row                   0: IRow1 can be programmed (Default), 1: IR can not be programmed (OTP)\r\n   4         IRL0 - Lock the Info Row                   0: IRow0 can be programmed (Default), 1: IR can not be programmed (OTP)\r\n   1         Top/Bottom Selection (TBS)                 0: Top (Default), 1: Bottom (OTP)";
            // Only bit 0 of the init value decides which RESET# line is shown; other bits of
            // FunctionRegisterInitValue do not change the text.
            if ((FunctionRegisterInitValue & 1) == 1)//this means DedicatedResetDisableBit == 1 
            {
                // Used when bit 0 is set, as with the current 0x01.
                FootNotes +=        "\r\n   0         Dedicated RESET# Disable Bit               1: Dedicated RESET# disabled (Permanently Disabled)";
            }
            else
            {
                // Used only when bit 0 of FunctionRegisterInitValue is clear.
                FootNotes +=        "\r\n   0         Dedicated RESET# Disable Bit               0: Dedicated RESET# enabled (Default), 1: Dedicated RESET# disabled (OTP)";
            }
            // The remaining register sections are joined with + into a single append, so they
            // always appear together and in this order.
            FootNotes +=
                "\r\n\r\nRead Register\r\n  Bit        Name                                       Settings:    \r\n   7         HOLD#/Reset#                               0: HOLD# pin is selected, 1: RESET# pin is selected\r\n  6-3        Dummy Cycles                               Number of Dummy cycles\r\n   2         Burst Length Enable                        0: Disabled (Default), 1: Enabled\r\n  1-0        Burst Length                               00: 8Bytes, 01: 16Bytes, 10: 32Bytes, 11: 64Bytes" +
                "\r\n\r\nExtended Read Register\r\n  Bit        Name                                       Settings:    \r\n  7-5        Output Drive Strength                      111: 50% (Default)\r\n   4         Reserved - will read as 1 " +
                "\r\n\r\nAutoBoot Register\r\n  Bit        Name                                       Settings:\r\n 31-5        AutoBoot Start Address \r\n  4-1        AutoBoot Start Delay\r\n   0         AutoBoot Enable                            0: Disabled (Default), 1: Enabled" +
                "\r\n\r\nAdvanced Sector/Block Protection Register\r\n  Bit        Name                                       Settings:    \r\n  15         Top Bottom Selection                       0: High Address (OTP), 1: Low Address (Default)\r\n 14-3        Reserved - will read as 1\r\n   2         Password Protection Mode Lock              0: Enabled (OTP), 1: Disabled (Default)\r\n   1         Persistent Protection Mode Lock            0: Enabled (OTP), 1: Disabled (Default)\r\n   0         Reserved - will read as 1" +
                "\r\n\r\nPassword Register\r\n  Bit        Name                                       Settings:    \r\n  63-0       PSWD - 64 bit hidden password              64-bit Password (OTP)" +
                "\r\n\r\nPPB Register Register\r\n  Bit        Name                                       Settings:    \r\n  7-0        Protect Read or Program per sector         00 = Protects sector addressed by RDPPB/PGPPB command from program or erase operations\r\n                                                        FF = Not protecting addressed by RDPPB/PGPPB command sector from program or erase operations (Default)";
            // Counts PPB registers from the total byte size, PageSize times 32768 pages; with a
            // count of N, valid indexes run 0 to N-1, which is the range the text below prints.
            long numPpbRegisters = AlgoIs25PPBSettings.PpbRegistersCount(PageSize * NumUserPages);
            // The index syntax explained here (single index, low-high range, comma-separated list)
            // is the help for user input of PPB settings.
            FootNotes +=
                "\r\n\r\nSoftware Write Protection:\r\n    The device provides two kinds of software write protection, Block Protection bits (BP3, BP2, BP1, BP0)\r\n    and Advanced Sector/Block Protection (ASP). When Block Protection is enabled (i.e., any BP3-0 are set to “1”),\r\n    Advanced Sector/Block Protection (ASP) can still be used to protect sectors/blocks not protected by the Block Protection scheme.\r\n    \r\n    Warning: ASP and Block Protection should not be used concurrently. Use one or the other, but not both.\r\n    In the case that both ASP and Block Protection are used on the same sector/block the logical OR of ASP and Block Protection is used." +
                "\r\n\r\nAdvanced Sector Protection:\r\n    There can only be one protection mode lock chosen. An attempt to program in both modes results in programming failure and the operation will abort.\r\n\r\n    In the devices default state a Persistent Protection bit register is assigned to each 4KB sector in the BOTTOM 128KB's of memory\r\n    and to each 64KB block in the remaining memory. However if the TBPARM bit is set to 0 then a Persistent Protection bit register is assigned\r\n    to each 4KB sector in the TOP 128KB's of memory and to each 64KB block in the remaining memory\r\n\r\n    PPB registers default to 0xFF\r\n    Setting the PPB register of a sector/block to 0x00 will protect the data in that sector/block from modification." +
                "\r\n    This device has " + numPpbRegisters + " PPB registers, indexed 0 - " + (numPpbRegisters - 1) +
                "\r\n\r\n    To set a single PPB register, enter its index" +
                "\r\n    Example: To set PPB at index 13, enter 13" +
                "\r\n\r\n    To set a range of PPB registers, separate the low and high register indexes with a hyphen" +
                "\r\n    Example: To set PPB at indexes 3 - 17, enter 3-17" +
                "\r\n\r\n    To specify multiple indexes or ranges, separate the indexes or ranges with a comma" +
                "\r\n    Example: To set PPB at indexes 13, 22-27, 31-40 and 47, enter 13,22-27,31-40,47";

            // Pin Resources
            PinResourceFilter = new[]
            {
                "EX1 &SKIP", // v1.0 used EX1, so we must use this alternate if running 1.0 fixtures
                "EX9",
                "EX10",
                "EX11",
                "EX12",
                "EX18&SKIP"  // v1.0 used EX18, so we must use this alternate if running 1.0 fixtures
            };

            // The "spi_V04" tag is given to AlgoVersioning, and Init likewise casts the FPGA API
            // to the v04 type.
            AlgoVersioning =        new AlgoVersioning("spi_V04");
        }

        //================================================================================
        // Init
        //================================================================================
        public override void Init()
        {
            // Parsed from AdapterListString, so both strings must be set before Init runs, which
            // the constructor ensures.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString); // represents in Obsidian UI as checkbox, making it configurable
            // Parsed from the comma-separated PartNamesString set in the constructor.
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The as cast gives null instead of throwing when FpgaApi is another type; every
            // region and operation built below receives this same reference.
            FpgaApiV04                  = FpgaApi as AlgoFpgaApiv04;

            // The dual and quad fast read commands differ in their opcode and in the fifth
            // argument only, 2 for dual and 4 for quad; the other arguments match.
            var fastreaddual = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 3, 0, 8);
            var fastreadquad = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 3, 0, 8);
            // The quad program command and the information row program command share the same
            // trailing arguments (5, 6, 0xFC, 0x00, 0xFF).
            var programcmdquad = new SQspiCommandParameters("Page Programming Quad", 0x38, 1, 1, 4, 3, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);
            // The information row read and program commands are built once and shared by all four
            // information row regions.
            var readinformationrowcmd = new SQspiCommandParameters("Verify Information Row", 0x68, 1, 1, 1, 3, 0, 8);
            var programinformationrowcmd = new SQspiCommandParameters("Write Information Row", 0x62, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0x00, 0xFF);

            // One settings object shared by all regions and operations built below;
            // CollectDeviceInfo later reads from this same object the unique ID and the register
            // values before and after programming.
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
                OtpPageSize = 256,
                StatusRegisterDefaultValue = StatusRegisterInitValue,
                StatusRegisterMask = 0xFC,
                FunctionRegisterMask = FunctionRegisterMask,
                InformationRowErasable = true,
                ReadRegisterMask = 0xFF,
                ExtReadRegisterMask = 0xE0,
                AutoBootRegisterMask = AutoBootRegisterMask,
                QuadDefault = QuadDefault,
                PpbRegisterMask = 0xFF
            };

            // An empty attribute map handed to the flash region.
            IDictionary<string, string> ignoreRegionAttributes = new Dictionary<string, string>();
            // The flash region gets the dual and quad read commands and the quad program command,
            // and covers NumUserPages pages.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, ignoreRegionAttributes, FpgaApiV04, Parameters, fastreaddual, fastreadquad, programcmdquad);
            // Flash is added before the information rows, so it comes first in MemoryRegions.
            MemoryRegions.Add(FlashCrc32);

            // This one dictionary instance is shared by all four information row regions below.
            IDictionary<string, string> infoRowIgnoreRegionAttributes = new Dictionary<string, string>();
            // Each information row is one page long; the last argument is its offset, 0x0000 here,
            // and each next row is 0x10 higher.
            InformationRow1 = new AlgoIs25InformationRow("Information Row 1", 1, infoRowIgnoreRegionAttributes, FpgaApiV04, Parameters, readinformationrowcmd, programinformationrowcmd, 0x0000);
            MemoryRegions.Add(InformationRow1);

            // Offset 0x0010, one step of 0x10 after row 1.
            InformationRow2 = new AlgoIs25InformationRow("Information Row 2", 1, infoRowIgnoreRegionAttributes, FpgaApiV04, Parameters, readinformationrowcmd, programinformationrowcmd, 0x0010);
            MemoryRegions.Add(InformationRow2);

            // Offset 0x0020.
            InformationRow3 = new AlgoIs25InformationRow("Information Row 3", 1, infoRowIgnoreRegionAttributes, FpgaApiV04, Parameters, readinformationrowcmd, programinformationrowcmd, 0x0020);
            MemoryRegions.Add(InformationRow3);

            // Offset 0x0030, the last of the four rows.
            InformationRow4 = new AlgoIs25InformationRow("Information Row 4", 1, infoRowIgnoreRegionAttributes, FpgaApiV04, Parameters, readinformationrowcmd, programinformationrowcmd, 0x0030);
            MemoryRegions.Add(InformationRow4);

            // Power up and power down use the same API reference and settings object as everything
            // else.
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            //============ Operations configured in order of running ==========
            //--- Pre-Region Operations
            PreRegionOperations.Add(new AlgoIs25IdCheckOperation(FpgaApiV04, Parameters));
            // Index 1 in this list; ConstructOperationQueue picks pre-region operations by index,
            // so adding or moving an entry changes which step runs there.
            PreRegionOperations.Add(new AlgoIs25ReadUniqueId(FpgaApiV04, Parameters));
            // Index 2, queued only on the flow where the job index is 0.
            PreRegionOperations.Add(new AlgoIs25CheckInfoRowProtection(FpgaApiV04, Parameters));
            // Index 3; writes StatusRegisterInitValue with the QE bit ORed in, so the status clear
            // sets QE even though the init value is 0x00.
            PreRegionOperations.Add(new AlgoIs25ClearStatusRegister(FpgaApiV04, Parameters, (byte)(StatusRegisterInitValue | (byte)Is25StatusRegisterBits.QE)));
            // Index 4; the two byte values are passed as given.
            PreRegionOperations.Add(new AlgoIs25xPxxDClearNonVolatileRegisters(FpgaApiV04, Parameters, 0x00, 0xF0));
            // Index 5, the last pre-region step queued by ConstructOperationQueue.
            PreRegionOperations.Add(new AlgoIs25ClearPpb(FpgaApiV04, Parameters, true));

            //--- Post-Region Operations
            PostRegionOperations.Add(new AlgoIs25StatusRegister(FpgaApiV04, Parameters, StatusRegisterInitValue));
            // Post-region operations are queued in this list order; in the program flow only those
            // with Enabled set are queued, while the read flow queues every one.
            PostRegionOperations.Add(new AlgoIs25FunctionRegister(FpgaApiV04, Parameters, FunctionRegisterInitValue));
            // The read register value passed is 0x00.
            PostRegionOperations.Add(new AlgoIs25ReadRegister(FpgaApiV04, Parameters, 0x00));
            // 0xE0 is binary 1110 0000, setting bits 7 to 5, the "111" output drive strength
            // default listed in the help text.
            PostRegionOperations.Add(new AlgoIs25ExtReadRegister(FpgaApiV04, Parameters, 0xE0));
            // AutoBoot, PPB, password, top/bottom and ASP operations get no extra value and work
            // only from the shared settings.
            PostRegionOperations.Add(new AlgoIs25AutoBootRegister(FpgaApiV04, Parameters));
            // PPB settings follow AutoBoot and come before the password, top/bottom and ASP steps
            // in the queue.
            PostRegionOperations.Add(new AlgoIs25PPBSettings(FpgaApiV04, Parameters));
            // The password step follows the PPB settings step in the post-region order.
            PostRegionOperations.Add(new AlgoIs25PasswordRegister(FpgaApiV04, Parameters));
            // The top/bottom selection step comes before the ASP register step.
            PostRegionOperations.Add(new AlgoIs25TopBottomSelection(FpgaApiV04, Parameters));
            // The ASP register step is the last post-region operation queued.
            PostRegionOperations.Add(new AlgoIs25AspRegister(FpgaApiV04, Parameters));

            //=========== Flow specific operations ==========
            EraseOperation = new AlgoIs25Erase(FpgaApiV04, Parameters, 1);
        }

        //============================================================================================
        //CollectDeviceInfo
        //============================================================================================
        public override string CollectDeviceInfo()
        {
            // X2 gives at least two upper-case hex digits, so a DutId of 10 prints as "0A".
            var dutId = $"{DutId:X2}";
            // The first chip ID byte becomes its own field; the next line joins bytes 1 and 2 with
            // a space, so ChipId must hold at least three bytes.
            var chipId1 = $"{Parameters.ChipId[0]:X2}";
            var chipId2 = $"{Parameters.ChipId[1]:X2} {Parameters.ChipId[2]:X2}";
            // CreateStringFromBuffer is called with an empty first argument for the unique ID and
            // for every register buffer below.
            var uniqueId = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
            // automotive read function/status registers
            var statusRegisterBeforeProgramming = FpgaApi.CreateStringFromBuffer("", new[] { Parameters.StatusRegisterBeforeProgramming[0] });
            var statusRegisterAfterProgramming = FpgaApi.CreateStringFromBuffer("", new[] { Parameters.StatusRegisterAfterProgramming[0] });
            // The function, read and ext read registers are single bytes, so each is wrapped in a
            // one-element array to reuse the same buffer formatter.
            var functionRegisterBeforeProgramming = FpgaApi.CreateStringFromBuffer("", new[] { Parameters.FunctionRegisterBeforeProgramming });
            var functionRegisterAfterProgramming = FpgaApi.CreateStringFromBuffer("", new[] { Parameters.FunctionRegisterAfterProgramming });

            var readRegisterBeforeProgramming = FpgaApi.CreateStringFromBuffer("", new[] { Parameters.ReadRegisterBeforeProgramming });
            var readRegisterAfterProgramming = FpgaApi.CreateStringFromBuffer("", new[] { Parameters.ReadRegisterAfterProgramming });

            var extReadRegisterBeforeProgramming = FpgaApi.CreateStringFromBuffer("", new[] { Parameters.ExtReadRegisterBeforeProgramming });
            var extReadRegisterAfterProgramming = FpgaApi.CreateStringFromBuffer("", new[] { Parameters.ExtReadRegisterAfterProgramming });

            // The AutoBoot and ASP values are already arrays and are formatted whole.
            var autoBootRegisterBeforeProgramming = FpgaApi.CreateStringFromBuffer("", Parameters.AutoBootRegBeforeProgramming);
            var autoBootRegisterAfterProgramming = FpgaApi.CreateStringFromBuffer("", Parameters.AutoBootRegAfterProgramming);

            var aspRegisterBeforeProgramming = FpgaApi.CreateStringFromBuffer("", Parameters.AspRegBeforeProgramming);
            var aspRegisterAfterProgramming = FpgaApi.CreateStringFromBuffer("", Parameters.AspRegAfterProgramming);

            // PPB settings and the password status are already text and are used as they are.
            var ppbRegisters = Parameters.PpbSettingsAfterProgramming;

            var passwordRegister = Parameters.PasswordProtected;

            // X8 pads to eight hex digits, so 4096 programmed bytes prints as "00001000".
            var programmedBytes = $"{Parameters.ProgrammedBytes:X8}";

            var failures = Parameters.Failures;

            // Twenty strings in a fixed order; the order of the arguments, not the variable names,
            // sets each field's position, and here the password comes before the ASP registers
            // even though it is declared after them.
            var allInfo = new ST04<string, string, string, string, string, string, string, string, string, string, string, string, string, string, string, string, string, string, string, string>
                (
                    dutId.TrimEnd(' '),
                    chipId1.TrimEnd(' '),
                    chipId2.TrimEnd(' '),
                    uniqueId.TrimEnd(' '),
                    //FunctionStatus
                    statusRegisterBeforeProgramming.TrimEnd(' '),
                    statusRegisterAfterProgramming.TrimEnd(' '),
                    functionRegisterBeforeProgramming.TrimEnd(' '),
                    functionRegisterAfterProgramming.TrimEnd(' '),
                    readRegisterBeforeProgramming.TrimEnd(' '),
                    readRegisterAfterProgramming.TrimEnd(' '),
                    extReadRegisterBeforeProgramming.TrimEnd(' '),
                    extReadRegisterAfterProgramming.TrimEnd(' '),
                    autoBootRegisterBeforeProgramming.TrimEnd(' '),
                    autoBootRegisterAfterProgramming.TrimEnd(' '),
                    passwordRegister.TrimEnd(' '),
                    aspRegisterBeforeProgramming.TrimEnd(' '),
                    aspRegisterAfterProgramming.TrimEnd(' '),
                    ppbRegisters.TrimEnd(' ').TrimEnd(','),
                    programmedBytes.TrimEnd(' '),
                    failures.TrimEnd(' ')
                );
     
            // T03 is created with its defaults and sent next to the device info.
            var options = new T03();

            // Pairs the device info with the options so both are serialized into a single JSON
            // object.
            var result = new ST03<ST04<string, string, string, string, string, string, string, string, string, string, string, string, string, string, string, string, string, string, string, string>, T03>
                                                            (allInfo, options);
            // The JSON is built before any reset below, so the returned text still holds this
            // run's values.
            var resultJson = JsonConvert.SerializeObject(result);

            // log in Json format
            Logger.Info("{0}", resultJson);

            //========= clear and reset properties after getting values, : this way the UI is updated every time after Test button is clicked

            // clear out array members
            Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
            // Array.Clear zeroes the elements in place and keeps each array's length, so later
            // operations can reuse the same buffers.
            Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
            Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
            // Single-byte registers are reset by assigning 0x00, as they are not arrays.
            Parameters.FunctionRegisterBeforeProgramming = 0x00;
            Parameters.FunctionRegisterAfterProgramming = 0x00;
            Parameters.ReadRegisterBeforeProgramming = 0x00;
            Parameters.ReadRegisterAfterProgramming = 0x00;
            Parameters.ExtReadRegisterBeforeProgramming = 0x00;
            Parameters.ExtReadRegisterAfterProgramming = 0x00;
            // AutoBoot and ASP buffers are zeroed in place, like the unique ID and status arrays.
            Array.Clear(Parameters.AutoBootRegBeforeProgramming, 0, Parameters.AutoBootRegBeforeProgramming.Length);
            Array.Clear(Parameters.AutoBootRegAfterProgramming, 0, Parameters.AutoBootRegAfterProgramming.Length);
            // Text fields go back to fixed defaults instead of empty strings, so a call with no
            // new run reports these defaults.
            Parameters.PasswordProtected = "Password is NOT Protected";
            Array.Clear(Parameters.AspRegBeforeProgramming, 0, Parameters.AspRegBeforeProgramming.Length);
            Array.Clear(Parameters.AspRegAfterProgramming, 0, Parameters.AspRegAfterProgramming.Length);
            // Reset to "NOT ENABLED"; a later call without fresh PPB results reports that text.
            Parameters.PpbSettingsAfterProgramming = "NOT ENABLED";
            // ProgrammedBytes is reset to 0, so an immediate second call prints "00000000".
            Parameters.ProgrammedBytes = 0;
            // Failures goes back to "None".
            Parameters.Failures = "None";

            // Returns the same JSON string that was just logged.
            return resultJson;
        }

        //============================================================================================
        // ConstructOperationQueue (called from GUI Test)
        //============================================================================================
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // A fresh queue is built on each call; the operations in it are the shared instances
            // created in Init, not copies.
            var operationQueue = new Queue<DriverOperation>();
            // The job selection is used as a number: 0 selects one path below, and any other value
            // selects the other.
            var jobOpIndex = Convert.ToInt32(JobProcessEnum);

            // Program flow: pre-region steps, an optional erase or blank-check group, region work,
            // then post-region steps.
            if (type == ExecutionFlowType.GetStatusAndProgram) // test program & status read
            {
                // JobOperation is stored in Parameters, so the operations that share that object
                // see this choice for the run.
                Parameters.JobOperation = (jobOpIndex == 0) ? JobOperation.VerifyInformationRow : JobOperation.ProgramInformationRow;

                // Standard Pre-Region operation sequence section
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[0]));  // ID check
                // The ID check and the unique ID read are queued on both job paths.
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[1]));  // unique ID

                // Pre-region steps 2 to 5 are added only on the job 0 path; on the other path the
                // queue goes straight to the BCE choice.
                if (Parameters.JobOperation == JobOperation.VerifyInformationRow)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[2]));  // Info Row Protection
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[3]));  // Status Clear
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[4]));  // Clearing nonvolatile registers
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[5]));  // Clearing PPBs
                }

                // BCE index mapping: 4 queues Bce, Erase and Pbc; 3 queues Erase and Pbc; 1 queues
                // Erase only; 2 queues Pbc only; 0 or any other value queues none.
                var jobBceOpIndex = Convert.ToInt32(JobBceProcessEnum);
                // Only index 4 adds the Bce step, and it is queued before any erase.
                if (jobBceOpIndex == 4)
                {
                    // Bce and Pbc carry no operation object, only the enabled region list.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Bce, null, enabledRegions));
                }
                // Erase uses the single EraseOperation built in Init.
                if (jobBceOpIndex == 4 || jobBceOpIndex == 3 || jobBceOpIndex == 1)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }
                // Pbc follows the erase when both are queued, as with index 3 or 4.
                if (jobBceOpIndex == 4 || jobBceOpIndex == 3 || jobBceOpIndex == 2)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pbc, null, enabledRegions));
                }

                // With no enabled regions this flow silently skips program and verify, while the
                // read flow throws in the same case.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // On the job 0 path the regions are programmed and then verified; on the other
                    // path they are only verified.
                    switch (Parameters.JobOperation)
                    {
                        case JobOperation.VerifyInformationRow:
                            // Program and Verify both receive the same region array.
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case JobOperation.ProgramInformationRow:
                            // Only Verify is queued on this path, with no Program step before it.
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.ReadQueue)
            {
                // The read flow sets AsciiDisplay and queues only the ID check before the read.
                Parameters.JobOperation = JobOperation.AsciiDisplay;
                // Standard Pre-region operation sequence section
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[0]));   // ID check command

                // Queue up Single Region Read
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // The read step gets the whole enabled list; a null or empty list is rejected
                    // just below.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Read, null, enabledRegions));
                }
                else
                    throw new ViperException(ErrorCodes.InvalidInput, "ConstructOperationQueue has been called without a region enabled.");
            }

            // Standard Post-region operation sequence section
            foreach (var postRegionOperation in PostRegionOperations)
            {
                // In the read flow every post-region operation is queued, whatever its Enabled
                // setting; in the other flows only enabled ones are, and in list order.
                if (postRegionOperation.Enabled || type == ExecutionFlowType.ReadQueue)
                {
                    // Any flow type other than the two above still gets these post-region steps,
                    // and nothing else.
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Post, postRegionOperation));
                }
            }
            // The caller gets the queue in the order the operations must run.
            return operationQueue;
        }

        //============================================================================
        // Validate
        //============================================================================
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Records the current image sizes from MemoryRanges before validating the operations.
            StoreCurrentImageSizes(MemoryRanges);
            // Returns what ValidateOperations reports for both pre-region and post-region lists
            // and their second sets, with the errors collection passed on by ref.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
