/*
 * Prints through a real CUPS host whose ZD621 queue writes each job to a spool file. The tests
 * then compare that file with the ZPL stored for the job. Each test builds a demo workspace under
 * a temporary root and registers the ZD621 queue as its default printer. The tests check the job
 * record, the safety record and queue tracking, and that demo output carries the demo marking.
 */
using System.Text;
using MelteFen.Domain;
using Xunit;

namespace MelteFen.Mac.Tests;

// Needs the CUPS host of stubs/cups/setup.sh (.ci/run runs it).
public class CupsPrintTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("meltefen-print-").FullName;

    /// <summary>
    /// Deletes the temporary root recursively, including every workspace created under it.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    /// Saves the stand-in's ZD621 queue as the workspace's default printer.
    internal static PrinterConfiguration Zebra(DevelopmentWorkspace workspace)
    {
        var printer = new PrinterConfiguration { FriendlyName = "Packhouse Zebra", WindowsPrinterName = "ZD621", Active = true, IsDefault = true };
        workspace.Printing.SaveProfile(printer);
        return printer;
    }

    /// The file the printer stand-in wrote for the job's queue receipt, once it is there.
    static string Printed(DevelopmentWorkspace workspace, long jobId)
    {
        var receipt = workspace.Printing.Journal.Get(jobId)!.CupsRequestId!;
        // The receipt has the form "ZD621-<id>", and the file is named by the id. For example,
        // "ZD621-42" maps to /var/spool/zd621/42.zpl.
        var printed = $"/var/spool/zd621/{receipt["ZD621-".Length..]}.zpl";
        // Waits up to 100 × 100 ms (about 10 s) for the spool file. The path is returned even if
        // the file never appears, so the caller's read then fails.
        for (var i = 0; i < 100 && !File.Exists(printed); i++) Thread.Sleep(100);
        return printed;
    }

    [Fact]
    public void DemoLabelsReachTheZebraQueueByteForByteWithHistoryAndSafetyRecords()
    {
        using var workspace = new DevelopmentWorkspace(Path.Combine(_root, PublicDemoWorkspace.FolderName), publicDemo: true);
        var printer = Zebra(workspace);
        var pack = workspace.Repository.GetProductConfigurations(false).First();
        var request = workspace.CreateRequest(pack.Id, pack.DefaultTemplateId, "2071231339", DateTime.Today);
        request.Quantity = 3;

        var outcome = workspace.Printing.PrintLabels(request, printer.Id);
        Assert.True(outcome.Accepted, outcome.Message);
        var job = workspace.Repository.GetPrintJob(outcome.JobId);
        var receipt = workspace.Printing.Journal.Get(job.Id)!.CupsRequestId!;
        // The spool file must equal the ASCII bytes of the stored ZPL, so any re-encoding along
        // the way would fail this.
        Assert.Equal(Encoding.ASCII.GetBytes(job.ZplPayload!), File.ReadAllBytes(Printed(workspace, job.Id)));
        // A quantity of 3 must appear as the ^PQ3 command.
        Assert.Contains("^PQ3,0,1,N", job.ZplPayload);
        Assert.Contains("DEMO - NOT FOR PRODUCT USE", job.ZplPayload);

        Assert.Equal((MacPrintingService.Submitted, 3, "ZD621"), (job.Status, job.Quantity, job.PrinterWindowsQueue));
        Assert.Contains(workspace.Repository.GetRecentPrintJobs(10), j => j.Id == job.Id);
        var safety = workspace.Printing.Safety.Get(MacPrintSafety.Key(job));
        Assert.Equal((job.Id, 3), (safety.OriginalJobId, safety.Job.Quantity));
        Assert.StartsWith(receipt, workspace.Printing.CheckJob(job.Id));
        // The queue status comes back through MacCupsJobReader (libcups at the Mac's path).
        for (var i = 0; i < 100 && workspace.Printing.TrackJob(job.Id).Queue.State != "Finished in Mac queue"; i++) Thread.Sleep(100);
        Assert.Equal("Finished in Mac queue", workspace.Printing.TrackJob(job.Id).Queue.State);
    }

    [Fact]
    public void DemoAlignmentLabelReachesTheZebraQueueMarkedAsDemo()
    {
        using var workspace = new DevelopmentWorkspace(Path.Combine(_root, PublicDemoWorkspace.FolderName), publicDemo: true);
        var outcome = workspace.Printing.PrintAlignment(Zebra(workspace).Id);
        Assert.True(outcome.Accepted, outcome.Message);
        var zpl = File.ReadAllText(Printed(workspace, outcome.JobId));
        Assert.Contains("^FDZD621 4x2 ALIGNMENT TEST^FS", zpl);
        // Checks one fixed element of the alignment pattern: a 300 x 14 filled bar at y 392, which
        // ends at 406, the bottom of a 2-inch label at 203 DPI.
        Assert.Contains("^FO0,392^GB300,14,14^FS", zpl);
        Assert.Contains("DEMO - NOT FOR PRODUCT USE", zpl);
    }
}
