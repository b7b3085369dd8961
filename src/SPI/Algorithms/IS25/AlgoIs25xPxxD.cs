/*
 * Describes one serial NOR flash part to the programming framework and supplies its run-time
 * behaviour. The constructor fills in fixed device data and builds the register help text. Init
 * then turns that data into a shared settings object, memory regions and ordered lists of pre- and
 * post-region operations. ConstructOperationQueue picks entries from those lists by index to build
 * the queue for a pre-processing or read flow, so Init must run first. CollectDeviceInfo exports
 * the register snapshots gathered during a run as JSON and then resets them. The second class is
 * one of the pre-region steps: it saves, clears and reads back two single-byte registers.
 */
using AlgoFoundation;
using AlgoIssiIs25;
using AlgoApi;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.Generic;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ViperExceptions;


namespace AlgoIssiIs25xPxxD
{
    /// <summary>
    /// Extends AlgoIs25. The values set in the constructor are read again in Init and by the other
    /// overrides, so changing one here changes the settings object, the regions and the help text
    /// together.
    /// </summary>
    public class AlgoIs25xPxxD : AlgoIs25
    {
        public AlgoIs25xPxxD() : base()
        {
            Name = "ISSI IS25xPxxD support";
            DriverFeature = "Unique ID reporting, Sec Information Rows, Register Support: Status, Function, Read, ExtRead, AutoBoot";

            Keywords = "Serial IS25 NOR Flash";
            ReleaseStatus = DriverReleaseStatus.Release;
            AlgoTypeVersion = 1;
            Version = 3;
            AlgoFlavor = 0;
            DeviceId = 0x35E2;
            MemorySize = "32MBit";
            Manufacturer = ManufacturerList.Issi;
            DeviceMenuName = "IS25WP032D-JBLE";
            DevicePackage = "SO8";
            AdapterListString = "130104,330104";
            // The page count is checked again in the AutoBoot footnote below and is passed to the
            // settings and the flash region in Init. Only counts of 16, 8 or 4 Ki pages get an
            // address note.
            NumUserPages = 16 * 1024L;
            IoVoltage = VoltageLevel.V_180;

            // Init copies this array reference into the settings. CollectDeviceInfo reports byte 0
            // as ChipId and bytes 1 and 2 together as Uid.
            ChipId = new byte[] { 0x9D, 0x70, 0x16 };
            PartNamesString = "IS25WP032D-JBLE,IS25WP032D-JBLA3";
            StatusRegisterInitValue = 0x00;
            // Bit 0 of this value decides which RESET# line goes into the footnote below. Init
            // also hands the value to the post-run function register step.
            FunctionRegisterInitValue = 0x01;
            FunctionRegisterMask = 0xF1;
            AutoBootRegisterMask = new byte[] { 0x00, 0xFF, 0xFF, 0xFF };
            // This chooses the QE line of the footnote text below and is copied into the settings
            // in Init.
            QuadDefault = false;
            
            // This is computed only after its four inputs are assigned above. Moved earlier, it
            // would use whatever values they held before.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            ClockSpeed = ClockFrequency.F_100;

            // The help text is built from fixed lines plus branches on QuadDefault,
            // FunctionRegisterInitValue and NumUserPages, so all three must be set before this
            // point.
            FootNotes = "Device Register description:\r\n"
                        + "Status Register:\r\n"
                        + "  Bit        Name                                       Settings:    \r\n"
                        + "   7         Status Register Write Disable              0: Not Write-Protected (Default), 1: Write-Protected";
            // QuadDefault is set to false above, so the else text, which lists QE as changeable,
            // is the one used.
            if (QuadDefault)
            {
                FootNotes += "\r\n   6         Quad Enable                                1: Enabled (Default) (cannot be changed)";
            }
            else
            {
                FootNotes += "\r\n   6         QE - Quad Bit                              0: not Quad Enabled (Default), 1: Quad Enabled";
            }
            FootNotes += "\r\n  5-2        BP[3:0]                                    See Protected Area table";

            FootNotes += "\r\n\r\nFunction Register\r\n" +
                        "  Bit        Name                                       Settings:    \r\n" +
                        "   7         IRL3 - Lock the Info Row                   0: IRow3 can be programmed (Default), 1: IR can not be programmed (OTP)\r\n" +
                        "   6         IRL2 - Lock the Info Row                   0: IRow2 can be programmed (Default), 1: IR can not be programmed (OTP)\r\n" +
                        "   5         IRL1 - Lock the Info Row                   0: IRow1 can be programmed (Default), 1: IR can not be programmed (OTP)\r\n" +
                        "   4         IRL0 - Lock the Info Row                   0: IRow0 can be programmed (Default), 1: IR can not be programmed (OTP)";
            // 0x01 & 0x01 is 0x01, so with the current init value the permanently-disabled RESET#
            // line is chosen.
            if ((FunctionRegisterInitValue & 0x01) == 0x01)
            {
                FootNotes += "\r\n   0         Dedicated RESET# Disable Bit               1: Dedicated RESET# disabled (Permanently Disabled)";
            }
            else
            {
                FootNotes += "\r\n   0         Dedicated RESET# Disable Bit               0: Dedicated RESET# enabled (Default), 1: Dedicated RESET# disabled (OTP)";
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
            FootNotes += "\r\n\r\nAutoBoot Register";
            // NumUserPages is 16 * 1024 here, so the first note applies. Any other count outside
            // the three listed adds no note, and the bit table below is appended either way.
            if (NumUserPages == (16 * 1024))
            {
                FootNotes += "\r\n*** Usable mask for this register is 0x00FFFFFF, but highly recommended to not input higher than 0x003FFFFF for expected behavior ***";
            }
            else if (NumUserPages == (8 * 1024))
            {
                FootNotes += "\r\n*** Usable mask for this register is 0x00FFFFFF, but highly recommended to not input higher than 0x001FFFFF for expected behavior ***";
            }
            else if (NumUserPages == (4 * 1024))
            {
                FootNotes += "\r\n*** Usable mask for this register is 0x00FFFFFF, but highly recommended to not input higher than 0x000FFFFF for expected behavior ***";
            }
            FootNotes += "\r\n\r\n  Bit        Name                                       Settings:  \r\n" +
                        " 31-24       Reserved - will read as 0\r\n" +
                        " 23-5        AutoBoot Start Address\r\n" +
                        "  4-1        AutoBoot Start Delay\r\n" +
                        "   0         AutoBoot Enable                            0: Disabled (Default), 1: Enabled";

            PinResourceFilter = new[] { "EX1 &SKIP", "EX9", "EX10", "EX11", "EX12", "EX18&SKIP" };
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Must run before ConstructOperationQueue, which addresses PreRegionOperations by
        /// position. It builds the one settings object that every region and operation below shares
        /// by reference.
        /// </summary>
        public override void Init()
        {
            // Both lists are parsed from the strings set in the constructor, so edits to those
            // strings take effect here.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // The as cast yields null when FpgaApi is not an AlgoFpgaApiv04. Whatever it yields is
            // handed to each region and operation built below.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // Each command descriptor is built once and shared. The dual read, quad read and quad
            // program go to the flash region; the verify and write descriptors go to all four
            // information rows.
            SQspiCommandParameters fastDualRead = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 3, 0, 8);
            SQspiCommandParameters fastQuadRead = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 3, 0, 8);
            SQspiCommandParameters pageProgramQuad = new SQspiCommandParameters("Page Programming Quad", 0x38, 1, 1, 4, 3, 0, 0, 5, 6, 0xFC, 0, 0xFF);
            SQspiCommandParameters verifyInformationRow = new SQspiCommandParameters("Verify Information Row", 0x68, 1, 1, 1, 3, 0, 8);
            SQspiCommandParameters writeInformationRow = new SQspiCommandParameters("Write Information Row", 0x62, 1, 1, 1, 3, 0, 0, 5, 6, 0xFC, 0, 0xFF);

            // Every region and operation receives this same object. The values they write into it,
            // such as register snapshots, unique ID and failures, are what CollectDeviceInfo later
            // reports.
            AlgoIs25AlgorithmSettings parameters = new AlgoIs25AlgorithmSettings(this);
            parameters.DutId = DutId;
            parameters.PageSize = PageSize;
            parameters.NumUserPages = NumUserPages;
            parameters.ClockSpeed = ClockSpeed;
            parameters.DataWidth = DataWidth;
            parameters.DataMode = DataMode;
            parameters.IoVoltage = IoVoltage;
            parameters.InitTimeoutMs = InitTimeoutMs;
            parameters.BusyTimeoutMs = BusyTimeoutMs;
            parameters.EraseTimeoutMs = EraseTimeoutMs;
            parameters.ChipId = ChipId;
            parameters.BlankState = BlankState;
            parameters.OtpPageSize = 256;
            parameters.StatusRegisterDefaultValue = StatusRegisterInitValue;
            parameters.StatusRegisterMask = 0xFC;
            parameters.FunctionRegisterMask = FunctionRegisterMask;
            parameters.InformationRowErasable = true;
            parameters.ReadRegisterMask = 0xFF;
            parameters.ExtReadRegisterMask = 0xE0;
            parameters.AutoBootRegisterMask = AutoBootRegisterMask;
            parameters.QuadDefault = QuadDefault;
            // This is assigned before any region or operation is built, so all of them get the
            // populated settings.
            Parameters = parameters;

            IDictionary<string, string> flashRegister = new Dictionary<string, string>();
            // The flash region gets its own empty register dictionary and the three flash
            // commands.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashRegister, FpgaApiV04, Parameters, fastDualRead, fastQuadRead, pageProgramQuad);
            MemoryRegions.Add(FlashCrc32);

            IDictionary<string, string> infoRowRegister = new Dictionary<string, string>();
            // The four information rows share one dictionary and the same two commands. They
            // differ only in name and in the trailing argument, which is absent here and 16, 32
            // and 48 for the next three.
            InformationRow1 = new AlgoIs25InformationRow("Information Row 1", 1, infoRowRegister, FpgaApiV04, Parameters, verifyInformationRow, writeInformationRow);
            MemoryRegions.Add(InformationRow1);

            InformationRow2 = new AlgoIs25InformationRow("Information Row 2", 1, infoRowRegister, FpgaApiV04, Parameters, verifyInformationRow, writeInformationRow, 16);
            MemoryRegions.Add(InformationRow2);

            InformationRow3 = new AlgoIs25InformationRow("Information Row 3", 1, infoRowRegister, FpgaApiV04, Parameters, verifyInformationRow, writeInformationRow, 32);
            MemoryRegions.Add(InformationRow3);

            InformationRow4 = new AlgoIs25InformationRow("Information Row 4", 1, infoRowRegister, FpgaApiV04, Parameters, verifyInformationRow, writeInformationRow, 48);
            MemoryRegions.Add(InformationRow4);

            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // The order of these five adds fixes the indices 0 to 4 that ConstructOperationQueue
            // uses. Inserting or reordering here changes which step runs at each index.
            PreRegionOperations.Add(new AlgoIs25IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoIs25ReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoIs25CheckInfoRowProtection(FpgaApiV04, Parameters));
            // The value passed is the init value with the QE flag ORed in. Since the init value is
            // 0x00, that is the QE flag alone.
            PreRegionOperations.Add(new AlgoIs25ClearStatusRegister(FpgaApiV04, Parameters, (byte)(StatusRegisterInitValue | (byte)Is25StatusRegisterBits.QE)));
            // Built with its default clear values: 0x00 for the read register and 0xF0 for the
            // extended read register.
            PreRegionOperations.Add(new AlgoIs25xPxxDClearNonVolatileRegisters(FpgaApiV04, Parameters));


            // Post-region steps are queued in this insertion order. The read and extended read
            // steps get 0x00 and 0xE0, while the pre-region clear step writes 0xF0 to the extended
            // register.
            PostRegionOperations.Add(new AlgoIs25StatusRegister(FpgaApiV04, Parameters, StatusRegisterInitValue));
            PostRegionOperations.Add(new AlgoIs25FunctionRegister(FpgaApiV04, Parameters, FunctionRegisterInitValue));
            PostRegionOperations.Add(new AlgoIs25ReadRegister(FpgaApiV04, Parameters, 0x00));
            PostRegionOperations.Add(new AlgoIs25ExtReadRegister(FpgaApiV04, Parameters, 0xE0));
            PostRegionOperations.Add(new AlgoIs25AutoBootRegister(FpgaApiV04, Parameters));

            EraseOperation = new AlgoIs25Erase(FpgaApiV04, Parameters, 1);
        }

        /// <summary>
        /// The values reported here are the snapshots that a run's operations left in Parameters.
        /// Afterwards they are reset, so a second call without a new run exports zeroed register
        /// fields and a Failures value of None.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            // X2 pads to at least two hex digits; for example, a DutId of 5 gives 05.
            string dutIdTrimmedStr = $"{DutId:X2}";
            string chipIdTrimmedStr = $"{Parameters.ChipId[0]:X2}";
            string mfgDevTrimmedStr = $"{Parameters.ChipId[1]:X2} {Parameters.ChipId[2]:X2}";
            // Array fields go straight to CreateStringFromBuffer. Single-byte registers are
            // wrapped in one-element arrays so they use the same formatter.
            string uniqueIdTrimmedStr = FpgaApi.CreateStringFromBuffer("", Parameters.UniqueId);
            // Only the first byte of each status register array is reported.
            string statusRegisterBeforeProgramming = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.StatusRegisterBeforeProgramming[0] });
            string statusRegisterAfterProgramming = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.StatusRegisterAfterProgramming[0] });
            string functionRegisterBeforeProgramming = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.FunctionRegisterBeforeProgramming });
            string functionRegisterAfterProgramming = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.FunctionRegisterAfterProgramming });
            string readRegisterBeforeProgramming = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.ReadRegisterBeforeProgramming });
            string readRegisterAfterProgramming = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.ReadRegisterAfterProgramming });
            string extReadRegisterBeforeProgramming = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.ExtReadRegisterBeforeProgramming });
            string extReadRegisterAfterProgramming = FpgaApi.CreateStringFromBuffer("", new byte[] { Parameters.ExtReadRegisterAfterProgramming });
            string autoBootRegisterBeforeProgramming = FpgaApi.CreateStringFromBuffer("", Parameters.AutoBootRegBeforeProgramming);
            string autoBootRegisterAfterProgramming = FpgaApi.CreateStringFromBuffer("", Parameters.AutoBootRegAfterProgramming);
            // X8 gives eight hex digits; for example, 256 programmed bytes gives 00000100.
            string numBytesProgrammed = $"{Parameters.ProgrammedBytes:X8}";

            // TrimEnd removes any trailing spaces from each string. The property names become the
            // JSON keys, and DutId is exported under the key JobId.
            var deviceInfo = new
            {
                JobId = dutIdTrimmedStr.TrimEnd(' '),
                ChipId = chipIdTrimmedStr.TrimEnd(' '),
                Uid = mfgDevTrimmedStr.TrimEnd(' '),
                UniqueId = uniqueIdTrimmedStr.TrimEnd(' '),
                StatusRegisterBeforeProgramming = statusRegisterBeforeProgramming.TrimEnd(' '),
                StatusRegisterAfterProgramming = statusRegisterAfterProgramming.TrimEnd(' '),
                FunctionRegisterBeforeProgramming = functionRegisterBeforeProgramming.TrimEnd(' '),
                FunctionRegisterAfterProgramming = functionRegisterAfterProgramming.TrimEnd(' '),
                ReadRegisterBeforeProgramming = readRegisterBeforeProgramming.TrimEnd(' '),
                ReadRegisterAfterProgramming = readRegisterAfterProgramming.TrimEnd(' '),
                ExtReadRegisterBeforeProgramming = extReadRegisterBeforeProgramming.TrimEnd(' '),
                ExtReadRegisterAfterProgramming = extReadRegisterAfterProgramming.TrimEnd(' '),
                AutoBootRegisterBeforeProgramming = autoBootRegisterBeforeProgramming.TrimEnd(' '),
                AutoBootRegisterAfterProgramming = autoBootRegisterAfterProgramming.TrimEnd(' '),
                NumBytesProgrammed = numBytesProgrammed.TrimEnd(' '),
                RunFailures = Parameters.Failures.TrimEnd(' ')
            };

            // An empty options object is still serialized, so the output always has an options key
            // next to deviceInfo.
            var options = new { };

            // Serializing and logging happen before the clean-up below. Reversing the order would
            // export the cleared values.
            string exportedJSON = JsonConvert.SerializeObject(new { deviceInfo, options });
            BaseAlgo.Logger.Info("{0}", exportedJSON);

            // Clean Up info data
            Array.Clear(Parameters.UniqueId, 0, Parameters.UniqueId.Length);
            // Array.Clear keeps each array and its length, so later runs write into the same
            // buffers. The arrays must not be null here, or Length and Clear throw.
            Array.Clear(Parameters.StatusRegisterBeforeProgramming, 0, Parameters.StatusRegisterBeforeProgramming.Length);
            Array.Clear(Parameters.StatusRegisterAfterProgramming, 0, Parameters.StatusRegisterAfterProgramming.Length);
            Parameters.FunctionRegisterBeforeProgramming = 0;
            Parameters.FunctionRegisterAfterProgramming = 0;
            Parameters.ReadRegisterBeforeProgramming = 0;
            Parameters.ReadRegisterAfterProgramming = 0;
            Parameters.ExtReadRegisterBeforeProgramming = 0;
            Parameters.ExtReadRegisterAfterProgramming = 0;
            Array.Clear(Parameters.AutoBootRegBeforeProgramming, 0, Parameters.AutoBootRegBeforeProgramming.Length);
            Array.Clear(Parameters.AutoBootRegAfterProgramming, 0, Parameters.AutoBootRegAfterProgramming.Length);
            Parameters.ProgrammedBytes = 0;
            // Failures is reset to the text None rather than to an empty string.
            Parameters.Failures = "None";

            return exportedJSON;
        }

        /// <summary>
        /// A new queue is built on each call. Flow types other than the two handled here get only
        /// the enabled post-region steps.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> operations = new Queue<DriverOperation>();

            // Only zero selects Erase below; any other JobProcessEnum value selects Blank.
            int jobProc = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.PreProcessingFlow)
            {
                Parameters.JobOperation = jobProc == 0 ? JobOperation.Erase : JobOperation.Blank;

                // Indices follow the insertion order in Init. Index 0, the ID check, and index 1,
                // the unique ID read, run for both Erase and Blank.
                operations.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0]));      // Spi ID
                operations.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[1]));      // Read Uid
                // Indices 2 to 4 (info-row protection check, status register clear, read and
                // extended read register clear) are queued only for Erase.
                if (Parameters.JobOperation == JobOperation.Erase)   //check security rows only on main flows
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[2]));      // Security Rows Lock - Erase, Blank, either part need a device erase
                    operations.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[3]));      // Status Register - Erase, Blank, either part need a device erase
                    operations.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[4]));      // Clear Registers - Erase, Blank, either part need a device erase
                }

                // Traced by value: 4 queues build, erase and external process; 3 queues erase and
                // external process; 1 queues erase only; 2 queues the external process only; any
                // other value queues none of these.
                int jobBce = Convert.ToInt32(JobBceProcessEnum);
                if (jobBce == 4)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.BuildJob, null, enabledRegions));            // Build Job (Full Device), if we try any erase/program, we must build the job.
                }
                if (jobBce == 4 || jobBce == 3 || jobBce == 1)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.RunJob, EraseOperation));                   // Run Job - Erase, do erase first since user may want to modify the registers during program.
                }
                if (jobBce == 4 || jobBce == 3 || jobBce == 2)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.ExternalProcess, null, enabledRegions));   // User enters desired changes to the Register info - Program
                }

                // With a null or empty region list, no size store or verification is queued.
                // Unlike the read flow, this flow does not throw in that case.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    switch (Parameters.JobOperation)
                    {
                        case JobOperation.Erase:
                            // For Erase, the sizes are stored before the erase verification runs.
                            operations.Enqueue(new DriverOperation(DriverOperationType.StoreSizes, null, enabledRegions));           // Store Erase Sizes
                            operations.Enqueue(new DriverOperation(DriverOperationType.VerifyErase, null, enabledRegions));          // Verify device after Sector Erasing 
                            break;
                        case JobOperation.Blank:
                            operations.Enqueue(new DriverOperation(DriverOperationType.VerifyErase, null, enabledRegions));          // Blank check
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.MemReadBufferSetOperation)
            {
                // The read flow runs only the ID check before exporting. A null or empty region
                // list throws InvalidJobMapping before any post-region step is added.
                Parameters.JobOperation = JobOperation.Read;

                operations.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0]));
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.ExportBufferSet, null, enabledRegions));    // Export Read Data To GUI - even if we are programming data there is the option to read it back
                }
                else
                {
                    throw new ViperException(ErrorCodes.InvalidJobMapping, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // In the read flow every post-region step is queued whatever its Enabled flag says; in
            // other flows only enabled steps are queued.
            foreach (var op in PostRegionOperations)
            {
                if (op.Enabled || type == ExecutionFlowType.MemReadBufferSetOperation)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.RunOperation, op));
                }
            }

            return operations;
        }

        /// <summary>
        /// Records the current image sizes from MemoryRanges, then validates all four operation
        /// lists, including the two second sets that Init does not fill here.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            StoreCurrentImageSizes(MemoryRanges);
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }

    /// <summary>
    /// Run keeps no state between calls apart from the two clear values. It writes its before-value
    /// snapshots into the shared settings object.
    /// </summary>
    [Serializable]
    public class AlgoIs25xPxxDClearNonVolatileRegisters : IRun
    {
        protected static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;
        private AlgoIs25AlgorithmSettings _parms;
        /// <summary>
        /// Values written to the two registers and then expected back on read-back.
        /// </summary>
        private byte _readClearValue;
        private byte _extReadClearValue;

        /// <summary>
        /// Properties reported to the framework. Only Enabled can change, and it starts out true.
        /// </summary>
        public bool Optional => true;
        public string Name => "Clear Read and Extended Read Registers";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;
        public bool Enabled { get; set; }

        /// <summary>
        /// The defaults are 0x00 for the read register and 0xF0 for the extended read register, and
        /// Init uses both defaults.
        /// </summary>
        public AlgoIs25xPxxDClearNonVolatileRegisters(IAlgoFpgaV04 api, AlgoIs25AlgorithmSettings parameters, byte readClearValue = 0x00, byte extReadClearValue = 0xF0)
        {
            _api = api;
            _parms = parameters;
            Enabled = true;
            _readClearValue = readClearValue;
            _extReadClearValue = extReadClearValue;
        }

        /// <summary>
        /// Reads both registers to save their before-values, then for each register writes the
        /// clear value and reads it back. The read register is cleared and checked before the
        /// extended one is written, and the first failure stops the run with a ViperException.
        /// </summary>
        public void Run()
        {
            spiApiResponse response;
            SQspiCommandParameters cmdParameters;
            byte[] bytes;

            // Store Original Value
            cmdParameters = new SQspiCommandParameters("Read Read Register", 0x61, 1, 1, 1, 0, 0, 0);
            response = _api.ReadDataFifo(cmdParameters, 0, 1, 1, out bytes);
            // The before-value is stored in the shared settings, where CollectDeviceInfo reports
            // it as ReadRegisterBeforeProgramming.
            _parms.ReadRegisterBeforeProgramming = bytes[0];
            if (response.Fail) { throw new ViperException(ErrorCodes.FailedToReadFromFlash, "Failed to Read Read Register - " + response.ResponseString); }

            cmdParameters = new SQspiCommandParameters("Read Ext Read Register", 0x81, 1, 1, 1, 0, 0, 0);
            response = _api.ReadDataFifo(cmdParameters, 0, 1, 1, out bytes);
            _parms.ExtReadRegisterBeforeProgramming = bytes[0];
            if (response.Fail) { throw new ViperException(ErrorCodes.FailedToReadFromFlash, "Failed to Read Ext Read Register - " + response.ResponseString); }

            // Clear
            cmdParameters = new SQspiCommandParameters("Write Read Register", 0x65, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            // A one-byte payload carries the clear value for the read register.
            response = _api.WriteCmdFifoData(cmdParameters, 0, new byte[] { _readClearValue }, true, true);
            if (response.Fail) { throw new ViperException(ErrorCodes.FlashWriteFail, " Failed to Write Read Register - " + response.ResponseString); }

            // Verify
            cmdParameters = new SQspiCommandParameters("Read Read Register", 0x61, 1, 1, 1, 0, 0, 0);
            response = _api.ReadDataFifo(cmdParameters, 0, 1, 1, out bytes);
            if (response.Fail) { throw new ViperException(ErrorCodes.FailedToReadFromFlash, "Failed to Read Read Register - " + response.ResponseString); }
            // A read-back that differs from the written value fails with VerificationFailed. The
            // message shows the received byte in decimal, because a byte formats as decimal by
            // default.
            if (bytes[0] != _readClearValue) { throw new ViperException(ErrorCodes.VerificationFailed, $"Failed to Set Read Register - {bytes[0]}"); }

            // Clear
            cmdParameters = new SQspiCommandParameters("Write Ext Read Register", 0x85, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
            // The extended register is written only after the read register has been verified.
            response = _api.WriteCmdFifoData(cmdParameters, 0, new byte[] { _extReadClearValue }, true, true);
            if (response.Fail) { throw new ViperException(ErrorCodes.FlashWriteFail, " Failed to Write Ext Read Register - " + response.ResponseString); }

            // Verify
            cmdParameters = new SQspiCommandParameters("Read Ext Read Register", 0x81, 1, 1, 1, 0, 0, 0);
            response = _api.ReadDataFifo(cmdParameters, 0, 1, 1, out bytes);
            if (response.Fail) { throw new ViperException(ErrorCodes.FailedToReadFromFlash, "Failed to Read Ext Read Register - " + response.ResponseString); }
            // For example, if the extended register reads back 0xE0 instead of 0xF0, the message
            // ends in 224.
            if (bytes[0] != _extReadClearValue) { throw new ViperException(ErrorCodes.VerificationFailed, $"Failed to Set Ext Read Register - {bytes[0]}"); }
        }

        /// <summary>
        /// The remaining members do no device access: the two checks return false, and the data and
        /// message hooks return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
