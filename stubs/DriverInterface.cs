// Stand-in for the maker's driver framework: the driver interface the host drives, its exceptions and result tuples.
using System;
using AlgoDioBase;

namespace DataIO.Viper.DriverInterface.Driver
{
    // Each spelling the drivers use; an alias names the same flow or step
    public enum ExecutionFlowType
    {
        PreProcessingFlow,
        JobFlow = PreProcessingFlow,
        GetStatusAndProgram = PreProcessingFlow,
        MemReadBufferSetOperation,
        ReadFlow = MemReadBufferSetOperation,
        ReadQueue = MemReadBufferSetOperation
    }

    public enum DriverOperationType
    {
        RunOperation,
        IssueOperation = RunOperation,
        Pre = RunOperation,
        Post = RunOperation,
        RunJob,
        Erase = RunJob,
        BuildJob,
        Blank,
        Bce,
        ExternalProcess,
        StoreSizes,
        Prepare,
        EraseVerify,
        Pbc,
        VerifyErase,
        Program,
        Verify,
        Read,
        ExportBufferSet
    }

    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IRun operation, int[] regions = null)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperationType Type { get; }
        public IRun Operation { get; }
        public int[] Regions { get; }
    }

    public class DriverValidationError
    {
        public DriverValidationError(string operation, string message)
        {
            Operation = operation;
            Message = message;
        }

        public string Operation { get; }
        public string Message { get; }
    }
}

namespace ViperExceptions
{
    public enum ErrorCodes { InvalidJobMapping, FailedToReadFromFlash, FlashWriteFail, VerificationFailed, SystemError, InvalidInput }

    public class ViperException : Exception
    {
        public ViperException(ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodes ErrorCode { get; }
    }
}

namespace AlgoBase
{
    public class T03
    {
    }

    public class ST03<T1, T2>
    {
        public ST03(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1 { get; }
        public T2 Item2 { get; }
    }

    public class ST04<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19, T20>
    {
        public ST04(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6, T7 item7, T8 item8, T9 item9, T10 item10,
            T11 item11, T12 item12, T13 item13, T14 item14, T15 item15, T16 item16, T17 item17, T18 item18, T19 item19, T20 item20)
        {
            Item1 = item1; Item2 = item2; Item3 = item3; Item4 = item4; Item5 = item5;
            Item6 = item6; Item7 = item7; Item8 = item8; Item9 = item9; Item10 = item10;
            Item11 = item11; Item12 = item12; Item13 = item13; Item14 = item14; Item15 = item15;
            Item16 = item16; Item17 = item17; Item18 = item18; Item19 = item19; Item20 = item20;
        }

        public T1 Item1 { get; }
        public T2 Item2 { get; }
        public T3 Item3 { get; }
        public T4 Item4 { get; }
        public T5 Item5 { get; }
        public T6 Item6 { get; }
        public T7 Item7 { get; }
        public T8 Item8 { get; }
        public T9 Item9 { get; }
        public T10 Item10 { get; }
        public T11 Item11 { get; }
        public T12 Item12 { get; }
        public T13 Item13 { get; }
        public T14 Item14 { get; }
        public T15 Item15 { get; }
        public T16 Item16 { get; }
        public T17 Item17 { get; }
        public T18 Item18 { get; }
        public T19 Item19 { get; }
        public T20 Item20 { get; }
    }
}
