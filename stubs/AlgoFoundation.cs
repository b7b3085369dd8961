// Stand-in for the maker's driver framework: the base class every driver derives from, its settings and enums.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    public enum DriverReleaseStatus { InReview, Release, Production }

    public enum ManufacturerList { Issi }

    public enum VoltageLevel { V_180, VoltageLevel180 = V_180, VCCIO_3_30V }

    public enum ClockFrequency { F_100, AdapterClk100MHz = F_100, ClockFreq5MHz }

    public enum JobOperation { Read, AsciiDisplay = Read, Erase, Blank, Program, Verify, VerifyInformationRow, ProgramInformationRow }

    public class AlgoVersioning
    {
        public AlgoVersioning(string apiVersion)
        {
            ApiVersion = apiVersion;
        }

        public string ApiVersion { get; }
    }

    [Serializable]
    public class AlgorithmSettings
    {
        public int DutId { get; set; }
        public int PageSize { get; set; }
        public long NumUserPages { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public int DataWidth { get; set; }
        public int DataMode { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }
        public byte[] ChipId { get; set; }
        public byte BlankState { get; set; }
        public JobOperation JobOperation { get; set; }
        public long ProgrammedBytes { get; set; }
        public string Failures { get; set; } = "None";
    }

    public abstract class BaseAlgo
    {
        public static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public int DeviceId { get; set; }
        public long DriverId { get; set; }
        public string MemorySize { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string DeviceMenuName { get; set; }
        public string DevicePackage { get; set; }
        public long NumUserPages { get; set; }
        public int PageSize { get; set; } = 256;
        public VoltageLevel IoVoltage { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public byte[] ChipId { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }
        public int DutId { get; set; }
        public int DataWidth { get; set; }
        public int DataMode { get; set; }
        public byte BlankState { get; set; } = 0xFF;
        public string FootNotes { get; set; }
        public string[] PinResourceFilter { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public List<int> AdapterIds { get; set; }
        public List<string> PartNames { get; set; }

        // Set by the host
        public IAlgoFpgaV04 FpgaApi { get; set; }
        public int JobProcessEnum { get; set; }
        public int JobBceProcessEnum { get; set; }
        public IDictionary<int, byte[]> MemoryRanges { get; set; } = new Dictionary<int, byte[]>();

        // Filled by Init
        public List<FlashOperationCrc32> MemoryRegions { get; } = new List<FlashOperationCrc32>();
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();

        public abstract void Init();
        public abstract string CollectDeviceInfo();
        public abstract Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        protected static long CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return ((long)deviceId << 24) | ((long)(version & 0xFF) << 16) | ((long)(algoTypeVersion & 0xFF) << 8) | (long)(algoFlavor & 0xFF);
        }

        protected static List<int> CreateAdapterListFromAdapterString(string adapters)
        {
            return adapters.Split(',').Select(int.Parse).ToList();
        }

        protected static List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return partNames.Split(',').ToList();
        }

        // Each region keeps the size of the host's image for its Program and Verify
        protected void StoreCurrentImageSizes(IDictionary<int, byte[]> memoryRanges)
        {
            foreach (var range in memoryRanges)
            {
                MemoryRegions[range.Key].Size = range.Value.Length;
            }
        }

        protected bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] operationLists)
        {
            int errorCount = errors.Count;
            foreach (var operation in operationLists.SelectMany(list => list).Where(operation => operation.Enabled))
            {
                operation.Validate(errors);
            }
            return errors.Count == errorCount;
        }
    }
}
