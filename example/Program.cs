// The host's part: lists the IS25 drivers, or loads one, hands it the chip stand-in as its adapter and runs its job and read flows.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoIssiIs25;
using AlgoIssiIs25xPxxD;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

public static class Program
{
    /// <summary>
    /// Builds new driver objects on each call, so nothing set by Prepare or a flow carries over
    /// from one call to the next.
    /// </summary>
    public static AlgoIs25[] Drivers()
    {
        return new AlgoIs25[] { new AlgoIs25xPxxD(), new AlgoIs25xPxxxD(), new AlgoIs25xP64D() };
    }

    /// <summary>
    /// Exit codes: 0 after the listing or after both flows, 2 when no driver has the menu name in
    /// the first argument, 1 after validation errors or a ViperException. The arguments after the
    /// name are the settings Prepare reads.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            foreach (AlgoIs25 driver in Drivers())
            {
                Console.WriteLine($"{driver.DeviceMenuName,-16} {driver.Name,-24} DriverId {driver.DriverId:X}  {driver.MemorySize,-9} {driver.PartNamesString}");
            }
            return 0;
        }

        // The name must match exactly, case included; if two drivers shared a name, the first in
        // Drivers() would win.
        AlgoIs25 algo = Drivers().FirstOrDefault(driver => driver.DeviceMenuName == args[0]);
        if (algo == null) { Console.WriteLine($"No driver for {args[0]}"); return 2; }
        Collection<DriverValidationError> errors = Prepare(algo, args.Skip(1));
        foreach (DriverValidationError error in errors) { Console.WriteLine($"{error.Operation}: {error.Message}"); }
        if (errors.Count > 0) { return 1; }

        // Only regions given an image file are enabled for both flows, so with none given the read
        // queue's construction throws, and the catch below reports it.
        int[] regions = algo.MemoryRanges.Keys.ToArray();
        try
        {
            // Every step talks to the chip through FpgaApi, so power must be up before any queue
            // is built or run. It sits inside the try, so a power-up that throws still reaches the
            // power-down.
            algo.PowerUp.Run();
            Run(algo, algo.ConstructOperationQueue(ExecutionFlowType.JobFlow, regions));
            // The report clears what it reports (a second call gives zeroed values), so each print
            // covers only the flow just run.
            Console.WriteLine(algo.CollectDeviceInfo());
            Run(algo, algo.ConstructOperationQueue(ExecutionFlowType.ReadFlow, regions));
            Console.WriteLine(algo.CollectDeviceInfo());
            return 0;
        }
        catch (ViperException e)
        {
            Console.WriteLine(e.Message);
            // Failures is set before the report is collected, so the printed report carries the
            // error message.
            algo.Parameters.Failures = e.Message;
            Console.WriteLine(algo.CollectDeviceInfo());
            return 1;
        }
        finally
        {
            // Runs on every way out of the try, including exceptions other than ViperException,
            // which are not caught here.
            algo.PowerDown.Run();
        }
    }

    // N=file: the image of region N. JobProcessEnum=, JobBceProcessEnum= (defaults 0 and 3).
    // Name=value: enables the post-region operation of that Name with that value. Then Init and Validate.
    public static Collection<DriverValidationError> Prepare(AlgoIs25 algo, IEnumerable<string> settings)
    {
        algo.FpgaApi ??= new AlgoFpgaApiv04(algo.ChipId, algo.PageSize * algo.NumUserPages);
        // Set ahead of the loop so that a JobBceProcessEnum= setting overrides it.
        algo.JobBceProcessEnum = 3;
        // Init must run before the loop, since the loop looks names up in PostRegionOperations,
        // which Init fills.
        algo.Init();
        Collection<DriverValidationError> errors = new Collection<DriverValidationError>();
        // Splits at the first '=' only, so a value may itself contain '='; a setting without '='
        // gives a one-element array.
        foreach (string[] setting in settings.Select(setting => setting.Split('=', 2)))
        {
            IRun operation = algo.PostRegionOperations.FirstOrDefault(op => op.Name == setting[0]);
            // Cases are tried in order: a number always names a region, even if an operation had
            // that name, and the two enum names are taken before the operation list.
            if (setting.Length < 2) { errors.Add(new DriverValidationError(setting[0], "No value: give Name=value")); }
            else if (int.TryParse(setting[0], out int region)) { algo.MemoryRanges[region] = File.ReadAllBytes(setting[1]); }
            else if (setting[0] == nameof(algo.JobProcessEnum)) { algo.JobProcessEnum = int.Parse(setting[1]); }
            else if (setting[0] == nameof(algo.JobBceProcessEnum)) { algo.JobBceProcessEnum = int.Parse(setting[1]); }
            else if (operation == null) { errors.Add(new DriverValidationError(setting[0], "No such operation")); }
            else
            {
                operation.Enabled = true;
                // The return of Put is ignored; a bad value shows up later as an error from
                // Validate.
                operation.Put(setting[1]);
            }
        }
        // Validate adds the driver's errors after those from the loop, in the driver's operation
        // order rather than the order the settings came in.
        algo.Validate(ref errors);
        return errors;
    }

    // Each step of a queue: the operation it carries, or the regions' step; the host's own bookkeeping is only printed
    public static void Run(AlgoIs25 algo, Queue<DriverOperation> queue)
    {
        foreach (DriverOperation step in queue)
        {
            // A step that carries an operation runs it and nothing more, even if it also lists
            // regions.
            if (step.Operation != null)
            {
                Console.WriteLine(step.Operation.Name);
                step.Operation.Run();
                continue;
            }
            // A step without regions only prints its type.
            int[] regions = step.Regions ?? new int[0];
            Console.WriteLine($"{step.Type}: {string.Join(", ", regions.Select(index => algo.MemoryRegions[index].Name))}");
            foreach (int index in regions)
            {
                FlashOperationCrc32 region = algo.MemoryRegions[index];
                switch (step.Type)
                {
                    case DriverOperationType.Read:
                    case DriverOperationType.ExportBufferSet:
                        byte[] data = region.Read();
                        // Prints only the length and CRC-32, which can be compared with a checksum
                        // of the image file.
                        Console.WriteLine($"  {region.Name}: {data.Length} bytes, CRC-32 {Crc32.HashToUInt32(data):X8}");
                        break;
                    case DriverOperationType.Program:
                        region.Program(algo.MemoryRanges[index]);
                        break;
                    case DriverOperationType.Verify:
                        region.Verify(algo.MemoryRanges[index]);
                        break;
                    case DriverOperationType.EraseVerify:
                    // All three erase-check types do the same blank check of the region.
                    case DriverOperationType.Pbc:
                    case DriverOperationType.VerifyErase:
                        region.BlankCheck();
                        break;
                }
            }
        }
    }
}
