using System;
using System.IO;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using AlgoIssiIs25;
using AlgoIssiIs25xPxxD;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json.Linq;
using ViperExceptions;
using Xunit;

public class DriverTests
{
    /// <summary>
    /// The seed is fixed, but every test draws from this one generator, so the bytes a test gets
    /// depend on how many were drawn before it.
    /// </summary>
    private static readonly Random Random = new Random(25);

    // The host's part up to the first queue: the example's own Prepare, then power up
    private static AlgoIs25 Load(string device, params string[] settings)
    {
        AlgoIs25 algo = Program.Drivers().First(driver => driver.DeviceMenuName == device);
        Assert.Empty(Program.Prepare(algo, settings));
        algo.PowerUp.Run();
        return algo;
    }

    private static string Image(int region, int length)
    {
        // Creates the file; the tests never delete it.
        string path = Path.GetTempFileName();
        byte[] image = new byte[length];
        Random.NextBytes(image);
        File.WriteAllBytes(path, image);
        // "N=path" is the form Prepare reads as the image of region N.
        return $"{region}={path}";
    }

    private static void RunFlow(AlgoIs25 algo, ExecutionFlowType type)
    {
        // Enables exactly the regions given images, as Main does.
        Program.Run(algo, algo.ConstructOperationQueue(type, algo.MemoryRanges.Keys.ToArray()));
    }

    private static byte[] ChipRead(AlgoIs25 algo, byte opcode, int length, uint address = 0)
    {
        // One lane each, three address bytes, no mode bytes and no dummy cycles. A count of 1
        // makes data hold exactly length bytes.
        Assert.False(algo.FpgaApi.ReadDataFifo(new SQspiCommandParameters("", opcode, 1, 1, 1, 3, 0, 0), address, length, 1, out byte[] data).Fail);
        return data;
    }

    private static void ChipWrite(AlgoIs25 algo, byte opcode, params byte[] data)
    {
        // No address bytes. Both flags are set, so write enable goes out first and the call waits
        // for ready.
        Assert.False(algo.FpgaApi.WriteCmdFifoData(new SQspiCommandParameters("", opcode, 1, 1, 1, 0, 0, 0), 0, data, true, true).Fail);
    }

    [Fact]
    public void Describe_FootNotes_CountThePpbRegisters()
    {
        Assert.Contains("This device has 286 PPB registers, indexed 0 - 285", new AlgoIs25xPxxxD().FootNotes);
        Assert.Contains("This device has 158 PPB registers, indexed 0 - 157", new AlgoIs25xP64D().FootNotes);
    }

    [Fact]
    public void Init_InformationRowsStartAtTheirPageOffsets()
    {
        // Images are given only for regions 1 to 4, one 256-byte row each; region 0 keeps the name
        // Flash.
        AlgoIs25 algo = Load("IS25WP064D-JBLE", Image(1, 256), Image(2, 256), Image(3, 256), Image(4, 256));

        Assert.Equal(new[] { "Flash", "Information Row 1", "Information Row 2", "Information Row 3", "Information Row 4" }, algo.MemoryRegions.Select(region => region.Name));
        for (int row = 1; row <= 4; row++)
        {
            algo.MemoryRegions[row].Program(algo.MemoryRanges[row]);
            // Row N is read back with opcode 0x68 at (N − 1) × 0x1000, so row 1 is at 0 and row 4
            // at 0x3000.
            Assert.Equal(algo.MemoryRanges[row], ChipRead(algo, 0x68, 256, (uint)(row - 1) * 0x1000));
        }
    }

    [Theory]
    [InlineData("IS25WP032D-JBLE", false)]
    [InlineData("IS25LP128F-QBLE", true)]
    [InlineData("IS25WP064D-JBLE", true)]
    public void JobFlow_ProgramsTheImages_OrErasesTheDevice(string device, bool programs)
    {
        AlgoIs25 algo = Load(device, Image(0, 4096), Image(1, 256));
        // Zeros go into region 0 first, so the flows' result can't be mistaken for an untouched
        // chip.
        algo.MemoryRegions[0].Program(new byte[4096]);

        RunFlow(algo, ExecutionFlowType.JobFlow);
        RunFlow(algo, ExecutionFlowType.ReadFlow);

        for (int region = 0; region < 2; region++)
        {
            // For the first device the job leaves both regions reading 0xFF over the image length,
            // so its job erases without programming; the others must read back their images.
            byte[] expected = programs ? algo.MemoryRanges[region] : Enumerable.Repeat((byte)0xFF, algo.MemoryRanges[region].Length).ToArray();
            Assert.Equal(expected, algo.MemoryRegions[region].Read());
        }
    }

    [Theory]
    [InlineData("IS25WP032D-JBLE", ErrorCodes.InvalidJobMapping)]
    [InlineData("IS25LP128F-QBLE", ErrorCodes.SystemError)]
    [InlineData("IS25WP064D-JBLE", ErrorCodes.InvalidInput)]
    public void ReadFlow_WithoutRegion_Throws(string device, ErrorCodes code)
    {
        AlgoIs25 algo = Load(device);

        // The three drivers raise different error codes for an empty region list, with the same
        // message.
        ViperException e = Assert.Throws<ViperException>(() => algo.ConstructOperationQueue(ExecutionFlowType.ReadFlow, new int[0]));
        Assert.Equal(code, e.ErrorCode);
        Assert.Equal("ConstructOperationQueue has been called without a region enabled.", e.Message);
    }

    [Fact]
    public void CollectDeviceInfo_ReportsTheJob_ThenResets()
    {
        // The range "0-3" in the PPB setting counts both ends, so the report lists 0, 1, 2, 3 and
        // 40.
        AlgoIs25 algo = Load("IS25LP128F-QBLE", Image(0, 4096), Image(1, 256), "Status Register=40", "PPB Settings=0-3,40");
        RunFlow(algo, ExecutionFlowType.JobFlow);

        JToken report = JObject.Parse(algo.CollectDeviceInfo())["results"];
        Assert.Equal("60 18", report["Device_ID"]);
        // The Unique ID is the 16 bytes read with opcode 0x4B, in the adapter's "XX " format with
        // the last space trimmed.
        Assert.Equal(algo.FpgaApi.CreateStringFromBuffer("", ChipRead(algo, 0x4B, 16)).TrimEnd(), report["Unique_ID"]);
        Assert.Equal("40", report["Status_Register_After_Programming"]);
        Assert.Equal("0, 1, 2, 3, 40", report["PPB_Register_After_Programming"]);
        // 4096 + 256 programmed bytes = 4352 = 0x1100, shown as eight hex digits.
        Assert.Equal("00001100", report["Programmed_Bytes"]);

        // The second report shows values reset by the first: a zero ID, PPB not enabled and no
        // programmed bytes.
        report = JObject.Parse(algo.CollectDeviceInfo())["results"];
        Assert.Equal("00 00 00 00 00 00 00 00 00 00 00 00 00 00 00 00", report["Unique_ID"]);
        Assert.Equal("NOT ENABLED", report["PPB_Register_After_Programming"]);
        Assert.Equal("00000000", report["Programmed_Bytes"]);
    }

    [Fact]
    public void Validate_ReportsEachBadSetting()
    {
        // Prepare is called without Load, so nothing is powered up. Each bad setting gives one
        // error, listed in the order Validate walks the operations, not the order given.
        AlgoIs25 algo = Program.Drivers()[1];
        var errors = Program.Prepare(algo, new[] { "PPB Settings=3-1", "Extended Read Register=1F", "AutoBoot Register=100000000", "Password Register=12" });
        Assert.Equal(new[] { "Extended Read Register", "AutoBoot Register", "PPB Settings", "Password Register" }, errors.Select(error => error.Operation));

        errors = Program.Prepare(Program.Drivers()[2], new[] { "PPB Settings=0,158" });
        // 158 is one past the last index, 157, of the 158 registers named in this driver's
        // footnote.
        Assert.Equal("PPB index 158 is past the last PPB register, 157", Assert.Single(errors).Message);
    }

    [Fact]
    public void ClearNonVolatileRegisters_KeepsTheOldValues()
    {
        AlgoIs25 algo = Load("IS25WP032D-JBLE");
        // Non-zero old values are written first, so the test can tell whether the clear keeps them
        // in Parameters.
        ChipWrite(algo, 0x65, 0x55);
        ChipWrite(algo, 0x85, 0x00);

        new AlgoIs25xPxxDClearNonVolatileRegisters(algo.FpgaApi, algo.Parameters).Run();

        // After the clear, opcode 0x61 reads 0x00 and opcode 0x81 reads 0xF0.
        Assert.Equal(new byte[] { 0x00, 0xF0 }, new[] { ChipRead(algo, 0x61, 1)[0], ChipRead(algo, 0x81, 1)[0] });
        Assert.Equal(new byte[] { 0x55, 0x00 }, new[] { algo.Parameters.ReadRegisterBeforeProgramming, algo.Parameters.ExtReadRegisterBeforeProgramming });
        algo.PowerDown.Run();
        // With power down, the read inside this operation fails, and the failure surfaces as
        // FailedToReadFromFlash.
        Assert.Equal(ErrorCodes.FailedToReadFromFlash, Assert.Throws<ViperException>(() => algo.PreRegionOperations[4].Run()).ErrorCode);

        algo.PowerUp.Run();
        // Same chip, but the wrapper fails the first 0x81 read, so the clear stops there with the
        // extended read register's message.
        var clear = new AlgoIs25xPxxDClearNonVolatileRegisters(new ExtReadFailsOnce(algo.FpgaApi), algo.Parameters);
        Assert.StartsWith("Failed to Read Ext Read Register", Assert.Throws<ViperException>(clear.Run).Message);
    }

    // The chip in the socket, but the first read of the extended read register fails
    private class ExtReadFailsOnce : IAlgoFpgaV04
    {
        private readonly IAlgoFpgaV04 _chip;
        private bool _failed;

        public ExtReadFailsOnce(IAlgoFpgaV04 chip) { _chip = chip; }

        public spiApiResponse ReadDataFifo(SQspiCommandParameters cmd, uint address, int length, int count, out byte[] data)
        {
            spiApiResponse response = _chip.ReadDataFifo(cmd, address, length, count, out data);
            // Once _failed is set, later 0x81 reads pass through unchanged.
            if (cmd.Opcode != 0x81 || _failed) { return response; }
            _failed = true;
            return new spiApiResponse { Fail = true, ResponseString = "no answer" };
        }

        public spiApiResponse WriteCmdFifoData(SQspiCommandParameters cmd, uint address, byte[] data, bool writeEnable, bool waitReady) => _chip.WriteCmdFifoData(cmd, address, data, writeEnable, waitReady);
        public spiApiResponse PowerUp(VoltageLevel ioVoltage) => _chip.PowerUp(ioVoltage);
        public spiApiResponse PowerDown() => _chip.PowerDown();
    }

    [Fact]
    public void IdCheck_ThrowsOnAnotherChip()
    {
        // The adapter is set before Prepare, so Prepare keeps it; the chip answers 9D 60 18, while
        // this driver expects 9D 70 16.
        AlgoIs25 algo = new AlgoIs25xPxxD { FpgaApi = new AlgoFpgaApiv04(new byte[] { 0x9D, 0x60, 0x18 }, 0x400000) };
        Assert.Empty(Program.Prepare(algo, new[] { Image(0, 256) }));
        algo.PowerUp.Run();

        ViperException e = Assert.Throws<ViperException>(() => RunFlow(algo, ExecutionFlowType.JobFlow));
        Assert.Equal("ID Check failed - read 9D 60 18 expected 9D 70 16", e.Message);
    }

    [Fact]
    public void LockedInformationRow_StopsTheJob_AndRefusesProgram()
    {
        AlgoIs25 algo = Load("IS25WP064D-JBLE", Image(2, 256));
        // Writing 0x20 with opcode 0x42 is what makes the driver report row 2 as locked, and after
        // that a direct Program of the row fails too.
        ChipWrite(algo, 0x42, 0x20);

        ViperException e = Assert.Throws<ViperException>(() => RunFlow(algo, ExecutionFlowType.JobFlow));
        Assert.Equal("Information Row 2 is locked - Function Register 20", e.Message);
        Assert.Equal(ErrorCodes.FlashWriteFail, Assert.Throws<ViperException>(() => algo.MemoryRegions[2].Program(algo.MemoryRanges[2])).ErrorCode);
    }

    [Fact]
    public void RegisterReadBack_ThatDiffers_FailsVerification()
    {
        AlgoIs25 algo = Load("IS25WP064D-JBLE", Image(0, 256), "Function Register=00");
        // 0x01 is written before the job asks for 00; the read-back differs, so the job stops with
        // VerificationFailed and the value read.
        ChipWrite(algo, 0x42, 0x01);

        ViperException e = Assert.Throws<ViperException>(() => RunFlow(algo, ExecutionFlowType.JobFlow));
        Assert.Equal(ErrorCodes.VerificationFailed, e.ErrorCode);
        Assert.Equal("Failed to Set Function Register - 01", e.Message);
    }

    [Fact]
    public void PasswordAndAsp_ReportPasswordProtection()
    {
        // The 16 hex digits become 8 bytes in the order written, and "FFFB" becomes FF FB.
        AlgoIs25 algo = Load("IS25WP064D-JBLE", Image(0, 256), "Password Register=0123456789ABCDEF", "ASP Register=FFFB");
        RunFlow(algo, ExecutionFlowType.JobFlow);

        Assert.Equal(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF }, ChipRead(algo, 0xE7, 8));
        // PasswordProtected changes only after the read flow, not after the job.
        Assert.Equal("Password is NOT Protected", algo.Parameters.PasswordProtected);
        RunFlow(algo, ExecutionFlowType.ReadFlow);
        Assert.Equal("Password is Protected", algo.Parameters.PasswordProtected);
        Assert.Equal(new byte[] { 0xFF, 0xFB }, algo.Parameters.AspRegAfterProgramming);
    }

    [Fact]
    public void PpbAddress_SectorsAtTheBottom_OrAtTheTop()
    {
        const long bytes = 0x1000000;
        // Bottom layout: indexes 0 to 31 step by 0x1000 (31 gives 0x1F000); from 32 they step by
        // 0x10000 from 0x20000, so 285 gives 0x20000 + 253 × 0x10000 = 0xFF0000.
        Assert.Equal(new uint[] { 0x00000, 0x1F000, 0x20000, 0xFF0000 }, new long[] { 0, 31, 32, 285 }.Select(index => AlgoIs25PPBSettings.PpbAddress(index, bytes, false)));
        // Top layout: indexes 0 to 253 step by 0x10000 (253 gives 0xFD0000); from 254 they step by
        // 0x1000 from 0xFE0000, so 285 gives 0xFFF000.
        Assert.Equal(new uint[] { 0x00000, 0xFD0000, 0xFE0000, 0xFFF000 }, new long[] { 0, 253, 254, 285 }.Select(index => AlgoIs25PPBSettings.PpbAddress(index, bytes, true)));
    }

    [Fact]
    public void TopBottomSelection_MovesThePpbSectorsToTheTop()
    {
        AlgoIs25 algo = Load("IS25LP128F-QBLE", Image(0, 256), "Top/Bottom Selection=1");
        RunFlow(algo, ExecutionFlowType.JobFlow);
        // Set and run directly after the job, so only index 285 comes from this call.
        algo.PostRegionOperations.Single(op => op.Name == "PPB Settings").Put("285");
        algo.PostRegionOperations.Single(op => op.Name == "PPB Settings").Run();

        // With the selection at 1, index 285 changes the byte at 0xFFF000, while 0xFF0000 keeps
        // 0xFF.
        Assert.Equal(0x00, ChipRead(algo, 0xFC, 1, 0xFFF000)[0]);
        Assert.Equal(0xFF, ChipRead(algo, 0xFC, 1, 0xFF0000)[0]);
    }

    [Theory]
    [InlineData(0, 3, "ID Check,Read Unique ID,Check Information Row Protection,Clear Status Register,Clear Read and Extended Read Registers,Clear Bank Address Register,Clear PPB,Erase,EraseVerify,Prepare,Program")]
    [InlineData(1, 4, "ID Check,Read Unique ID,Blank,Erase,EraseVerify,Verify")]
    [InlineData(1, 1, "ID Check,Read Unique ID,Erase,Verify")]
    [InlineData(1, 2, "ID Check,Read Unique ID,EraseVerify,Verify")]
    public void JobFlowQueue_FollowsJobProcessAndJobBce(int jobProcess, int jobBce, string steps)
    {
        AlgoIs25 algo = Load("IS25LP128F-QBLE", Image(0, 256), $"JobProcessEnum={jobProcess}", $"JobBceProcessEnum={jobBce}");

        var queue = algo.ConstructOperationQueue(ExecutionFlowType.JobFlow, new[] { 0 });
        // Steps with an operation are named by it, region steps by their type, so the string shows
        // the whole queue in order.
        Assert.Equal(steps, string.Join(",", queue.Select(step => step.Operation?.Name ?? step.Type.ToString())));
    }
}
