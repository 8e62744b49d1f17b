/*
 * Tests the CUPS backend against a fake host that answers each command with canned text. Discover
 * must yield exactly one queue, and it must be marked supported only for a connected, enabled,
 * accepting USB ZD621. InspectJob must trust a job only when its title carries the expected prefix
 * and key and it sits on the named queue.
 */
using Xunit;

namespace MelteFen.Mac.Tests;

public class CupsBackendTests
{
    const string Zebra = "usb://Zebra%20Technologies/ZTC%20ZD621-203dpi%20ZPL?serial=D4J000TEST01";
    /// <summary>
    /// A 64-character key, matching the length that job titles carry after their prefix.
    /// </summary>
    static readonly string Key = new('a', 64);

    /// <summary>
    /// One fake serves as both command runner and job reader. Its output is chosen from the
    /// executable and arguments: ioreg returns the serial listing, "-v" the device URI, "-p" the
    /// printer state, and anything else the accepting line.
    /// </summary>
    sealed class Host(string device, string state, string accepting, string ioreg) : IMacCommandRunner, IMacQueueJobReader
    {
        public MacQueueJob? Job;
        public MacCommandResult Run(string executable, IReadOnlyList<string> arguments, string? input = null) => new()
        {
            Output = executable == "/usr/sbin/ioreg" ? ioreg
                : arguments.Contains("-v") ? $"device for ZD621: {device}\n"
                : arguments.Contains("-p") ? state : accepting
        };
        public MacQueueJob? Read(int id) => Job;
    }

    /// <summary>
    /// Wraps Discover in Assert.Single, so each call also checks that exactly one queue was found.
    /// The job reader here is an empty fake, because discovery only uses the runner.
    /// </summary>
    static MacPrinterQueue Queue(string device = Zebra, string state = "printer ZD621 is idle.  enabled since Thu\n\tDescription: Zebra ZD621\n\tAlerts: none",
        string accepting = "ZD621 accepting requests since Thu", string serial = "D4J000TEST01")
        => Assert.Single(new MacCupsBackend(new Host(device, state, accepting, $"\"USB Serial Number\" = \"{serial}\""), new Host("", "", "", "")).Discover());

    [Fact]
    public void DiscoverAcceptsOnlyAConnectedReadyUsbZd621()
    {
        var ready = Queue();
        Assert.Equal(("Zebra ZD621", true, null), (ready.DisplayName, ready.Supported, ready.BlockReason));
        // A ZD420 device URI is reported as unsupported; a serial in ioreg that differs from the
        // URI's serial is reported as not connected.
        Assert.Contains("supports the USB Zebra ZD621", Queue(device: "usb://Zebra%20Technologies/ZTC%20ZD420-300dpi%20ZPL?serial=X").BlockReason);
        Assert.Contains("not connected", Queue(serial: "OTHER").BlockReason);
        Assert.Contains("paused", Queue(state: "printer ZD621 disabled since Thu -\n\tPaused").BlockReason);
        Assert.Contains("not accepting", Queue(accepting: "ZD621 not accepting requests since Thu -").BlockReason);
        Assert.Contains("offline", Queue(state: "printer ZD621 is idle.  enabled since Thu\n\tAlerts: offline-report").BlockReason);
        // A device URI without a serial query makes discovery throw instead of returning a blocked
        // queue.
        var missing = Assert.Throws<InvalidOperationException>(() => Queue(device: "usb://Zebra%20Technologies/ZTC%20ZD621-203dpi%20ZPL"));
        Assert.Contains("missing its USB serial", missing.Message);
    }

    [Fact]
    public void InspectJobTrustsOnlyTheJobWithItsPeldelinTitleOnItsQueue()
    {
        var host = new Host("", "", "", "");
        var backend = new MacCupsBackend(host, host);
        // A title with a different prefix throws before any lookup. A correctly titled job that
        // the reader cannot find reads as no longer listed.
        Assert.Equal("The job identity is unavailable.", Assert.Throws<InvalidOperationException>(() => backend.InspectJob("ZD621-7", "PTI-" + Key)).Message);
        Assert.Equal("No longer listed", backend.InspectJob("ZD621-7", "PELDELIN-" + Key).State);
        host.Job = new MacQueueJob(7, "PELDELIN-" + Key, "ipp://localhost/printers/ZD621", 5);
        Assert.True(backend.InspectJob("ZD621-7", "PELDELIN-" + Key).CanCancel);
        // A matching job fails verification if either the key in the title or the queue name in
        // the receipt differs.
        Assert.Equal("Cannot verify job", backend.InspectJob("ZD621-7", "PELDELIN-" + new string('b', 64)).State);
        Assert.Equal("Cannot verify job", backend.InspectJob("ZD420-7", "PELDELIN-" + Key).State);
    }
}
