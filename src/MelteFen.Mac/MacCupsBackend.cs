/*
 * Prints ZPL labels to a Zebra ZD621 through the local CUPS server by running macOS command-line
 * tools and parsing their text output. MacCommandRunner runs one executable in a fixed environment
 * with a timeout, and MacCupsBackend builds the lpstat, ioreg, lp and cancel argument lists for
 * it. Queue text is parsed into MacPrinterQueue snapshots, and a USB presence check runs only for
 * supported queues. Submit validates the ZPL, re-inspects the queue, compares its device URI with
 * the expected one and checks BlockReason, then pipes the ZPL to lp. The returned "queue-number"
 * receipt is later matched by number, title and printer path before a job is reported on or
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MelteFen.Mac;

/// <summary>
/// Runs one external command and captures its exit code, standard output and standard error as
/// text.
/// </summary>
public sealed class MacCommandRunner : IMacCommandRunner
{
    /// <summary>
    /// Blocks the caller until RunAsync finishes, and rethrows its InvalidOperationException
    /// directly.
    /// </summary>
    public MacCommandResult Run(string executable, IReadOnlyList<string> arguments, string? input = null)
        => RunAsync(executable, arguments, input).GetAwaiter().GetResult();

    private static async Task<MacCommandResult> RunAsync(string executable, IReadOnlyList<string> arguments, string? input)
    {
        var start = new System.Diagnostics.ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = input is not null,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // Forces the C locale so tool output keeps the English phrases that the backend's regexes
        // look for, such as "device for" and "accepting requests".
        start.Environment["LC_ALL"] = "C";
        start.Environment["LANG"] = "C";
        // Removing these inherited variables stops the user's environment from pointing the tools
        // at another CUPS server or a different default destination.
        start.Environment.Remove("CUPS_SERVER");
        start.Environment.Remove("LPDEST");
        start.Environment.Remove("PRINTER");
        // Each argument is passed separately through ArgumentList, so queue names and titles are
        // never split or interpreted by a shell.
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = new System.Diagnostics.Process { StartInfo = start };
        if (!process.Start()) throw new InvalidOperationException("Could not start the Mac printing service.");
        // Status queries get 10 seconds, and submissions, which are the only calls that send
        // input, get 20.
        var seconds = input is null ? 10 : 20;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        try
        {
            // Both reads start before input is written and before the wait, so a child that fills
            // its output pipe cannot stall while nobody drains it.
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var error = process.StandardError.ReadToEndAsync(timeout.Token);
            if (input is not null)
            {
                await process.StandardInput.WriteAsync(input.AsMemory(), timeout.Token).ConfigureAwait(false);
                // Closing standard input sends end-of-data, which lp needs before it can finish
                // reading the job.
                process.StandardInput.Close();
            }
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            // A nonzero exit is only logged here, and the result is still returned so callers can
            // decide what it means.
            if (process.ExitCode != 0)
                MacDiagnosticLog.Current?.Write("Error", "Printing", "Mac printer command", $"Command {Path.GetFileName(executable)} exited with code {process.ExitCode}. Review queue availability and printer connection.");
            return new MacCommandResult { ExitCode = process.ExitCode, Output = await output.ConfigureAwait(false), Error = await error.ConfigureAwait(false) };
        }
        catch (Exception ex)
        {
            // Catches timeouts (the token's cancellation) as well as start and I/O failures, kills
            // the process tree if it is still running, and wraps the error; the submission message
            // warns that the job may already be queued.
            MacDiagnosticLog.Current?.Error("Printer", input is null ? "Queue command" : "Submission command", ex);
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            throw new InvalidOperationException(input is null
                ? "The Mac printer check did not finish. Check Printers & Scanners and try Refresh."
                : "The printer submission did not finish. It may have reached the queue. Check the queue before printing again.", ex);
        }
    }
}

/// <summary>
/// Holds one snapshot of a CUPS queue; every field is set at construction except UsbConnected,
/// which CheckUsb fills in afterwards.
/// </summary>
public sealed class MacPrinterQueue
{
    public string Name { get; init; } = "";
    public string? DeviceUri { get; init; }
    public string? Description { get; init; }
    public bool Enabled { get; init; }
    public bool Accepting { get; init; }
    public bool Offline { get; init; }
    /// <summary>
    /// Defaults to true, so queues that CheckUsb skips (unsupported ones) are never blocked for
    /// USB.
    /// </summary>
    public bool UsbConnected { get; set; } = true;
    public string? Details { get; init; }
    /// <summary>
    /// Percent-decodes the device URI so the model regex can match literal spaces, for example
    /// "Zebra%20Technologies" becomes "Zebra Technologies".
    /// </summary>
    public string Identity => Uri.UnescapeDataString(DeviceUri ?? "");
    public bool Supported => Regex.IsMatch(Identity,
        @"(?i)^usb://Zebra Technologies/.*ZD621[- ]203dpi ZPL(?:\?|$)");
    public string DisplayName => string.IsNullOrWhiteSpace(Description) ? Name : Description;

    public string? BlockReason
    {
        get
        {
            // The checks run in this order, so only the first problem is reported; null means the
            // queue may take a job.
            if (!Supported) return "This build supports the USB Zebra ZD621, 203 DPI, ZPL model.";
            if (!UsbConnected) return "The Zebra USB device is not connected. Connect and power it on, then Refresh.";
            if (!Enabled) return "The Zebra queue is paused. Resume it in macOS Printers & Scanners.";
            if (!Accepting) return "The Zebra queue is not accepting jobs.";
            if (Offline) return "The Zebra is reported offline. Connect and power it on, then check again.";
            return null;
        }
    }

    public override string ToString() => DisplayName;
}

public sealed class MacCupsReceipt
{
    public string? RequestId { get; init; }
    public string Message { get; init; } = "";
    public bool Accepted { get; init; }
}

/// <summary>
/// Every CUPS command is sent to the local socket at /private/var/run/cupsd; the runner and job
/// reader can be injected, and default to the real implementations.
/// </summary>
public sealed class MacCupsBackend : IMacPrinterBackend, IMacQueueControl
{
    public const int MaximumQuantity = 10_000;
    private readonly IMacCommandRunner _commands;
    private readonly IMacQueueJobReader _jobs;
    public MacCupsBackend(IMacCommandRunner? commands = null, IMacQueueJobReader? jobs = null)
    { _commands = commands ?? new MacCommandRunner(); _jobs = jobs ?? new MacCupsJobReader(); }

    private MacCommandResult Stat(params string[] args)
    {
        // Prefixes each query with the local server host, and turns any nonzero exit into an
        // exception that carries lpstat's error text.
        var result = _commands.Run("/usr/bin/lpstat", new[] { "-h", "/private/var/run/cupsd" }.Concat(args).ToArray());
        if (result.ExitCode != 0) throw new InvalidOperationException("Could not read Mac printer status. " + result.Error.Trim());
        return result;
    }

    /// <summary>
    /// Issues one lpstat -v call, then two further lpstat calls per queue plus an ioreg call for
    /// supported queues; if any listed name fails validation, the whole discovery throws.
    /// </summary>
    public IList<MacPrinterQueue> Discover()
    {
        var devices = Stat("-v").Output;
        var queues = new List<MacPrinterQueue>();
        foreach (Match match in Regex.Matches(devices, "(?m)^device for ([^\\s:]+): (.+)$"))
        {
            var queue = match.Groups[1].Value;
            ValidateQueueName(queue);
            queues.Add(CheckUsb(Parse(queue, match.Groups[2].Value.Trim(), Stat("-l", "-p", queue).Output, Stat("-a", queue).Output)));
        }
        return queues;
    }

    public MacPrinterQueue Inspect(string queue)
    {
        ValidateQueueName(queue);
        // The escaped name followed directly by ": " prevents a queue whose name starts the same
        // way from matching.
        var device = Regex.Match(Stat("-v", queue).Output, "(?m)^device for " + Regex.Escape(queue) + ": (.+)$");
        if (!device.Success) throw new InvalidOperationException("The saved Mac printer queue is no longer installed. Select its replacement in Printers.");
        return CheckUsb(Parse(queue, device.Groups[1].Value.Trim(), Stat("-l", "-p", queue).Output, Stat("-a", queue).Output));
    }

    // CUPS still reports a queue as idle and accepting while its printer is
    // disconnected. For macOS's generic USB backend, IORegistry is the simplest
    // authoritative check that the selected USB instance is currently present.
    private MacPrinterQueue CheckUsb(MacPrinterQueue queue)
    {
        if (!queue.Supported) return queue;
        // Lists the IOUSB plane with full-width lines so that long property values are not
        // truncated.
        var usb = _commands.Run("/usr/sbin/ioreg", new[] { "-p", "IOUSB", "-l", "-w", "0" });
        if (usb.ExitCode != 0) throw new InvalidOperationException("Could not verify the Zebra USB connection.");
        // Takes the serial from the URI query, for example "...ZPL?serial=ABC&x=1" yields "ABC".
        var serial = Regex.Match(queue.Identity, "[?&]serial=([^&]+)").Groups[1].Value;
        if (string.IsNullOrWhiteSpace(serial))
            throw new InvalidOperationException("The Zebra queue is missing its USB serial number. Re-add the USB printer in macOS.");
        // Looks for the serial in quotes with an ordinal comparison, so a serial that only appears
        // inside a longer value does not count as present.
        queue.UsbConnected = usb.Output.Contains("\"" + serial + "\"", StringComparison.Ordinal);
        return queue;
    }

    /// <summary>
    /// Pure text parsing, with no commands run. Description is empty when lpstat shows none, so
    /// DisplayName falls back to Name.
    /// </summary>
    public static MacPrinterQueue Parse(string name, string device, string state, string accepting)
    {
        var description = Regex.Match(state, "(?m)^\\s*Description:\\s*(.+)$").Groups[1].Value.Trim();
        return new MacPrinterQueue
        {
            Name = name, DeviceUri = device, Description = description, Details = state.Trim(),
            Enabled = Regex.IsMatch(state, "(?m)^printer " + Regex.Escape(name) + " (?:is idle|now printing).* enabled since"),
            Accepting = Regex.IsMatch(accepting, "(?m)^" + Regex.Escape(name) + " accepting requests"),
            Offline = Regex.IsMatch(state, @"(?i)\boffline\b|unable to (?:open|connect)|not connected|media-empty|media-needed|cover-open|paused|connecting-to-device|waiting for printer")
        };
    }

    /// <summary>
    /// Local validation runs before any command. Inspect then reads the queue state fresh instead
    /// of trusting an earlier snapshot.
    /// </summary>
    public MacCupsReceipt Submit(string queue, string title, string zpl, string expectedDeviceUri)
    {
        ValidateQueueName(queue);
        ValidateLabelBatch(zpl);
        var selected = Inspect(queue);
        // Refuses to print if the queue now points at a different device than the one saved in the
        // profile.
        if (selected.DeviceUri != expectedDeviceUri) throw new InvalidOperationException("The queue device changed during submission. Check and save its profile again.");
        if (selected.BlockReason is not null) throw new InvalidOperationException(selected.BlockReason);
        // Sends a single copy in raw mode with no banner page; the label count comes from the ^PQ
        // command inside the ZPL.
        var result = _commands.Run("/usr/bin/lp", new[] { "-h", "/private/var/run/cupsd", "-d", queue, "-n", "1", "-o", "raw", "-o", "job-sheets=none", "-t", title }, zpl);
        // The request id must be this queue's name plus a positive number, for example "request id
        // is Zebra-42" yields "Zebra-42".
        var match = Regex.Match(result.Output, "request id is (" + Regex.Escape(queue) + @"-[1-9][0-9]*)\b");
        // A failure or an unreadable reply is reported as uncertain, not as rejected, because the
        // job may exist anyway.
        if (result.ExitCode != 0 || !match.Success)
            return new MacCupsReceipt { Accepted = false, Message = "Submission outcome is uncertain. Check the queue before retrying. " + result.Error.Trim() };
        return new MacCupsReceipt { Accepted = true, RequestId = match.Groups[1].Value, Message = "Accepted by the Mac print queue. Physical label output is not confirmed." };
    }

    public string CheckJob(string requestId)
    {
        if (!Regex.IsMatch(requestId ?? "", @"^[A-Za-z0-9_][A-Za-z0-9_.-]*-[1-9][0-9]*$")) throw new InvalidOperationException("No valid Mac queue job identifier was recorded.");
        // The queue name is everything before the last hyphen, so "My-Zebra-12" gives "My-Zebra".
        var queue = requestId!.Substring(0, requestId.LastIndexOf('-'));
        ValidateQueueName(queue);
        var result = Stat("-W", "all", "-l", "-o", queue);
        // Captures the job's line plus any indented continuation lines that follow it in lpstat's
        // long listing.
        var match = Regex.Match(result.Output, "(?m)^" + Regex.Escape(requestId) + @"[ \t][^\r\n]*(?:\r?\n[ \t][^\r\n]*)*");
        if (match.Success) return match.Value.Trim() + "\nQueue status does not confirm physical label output.";
        return "This job is no longer listed by the Mac queue. This does not confirm physical label output.";
    }

    public static void ValidateQueueName(string name)
    {
        // Allows 1 to 127 characters of letters, digits, underscore, dot or hyphen, where the
        // first character is not a dot or a hyphen.
        if (!Regex.IsMatch(name ?? "", @"^[A-Za-z0-9_][A-Za-z0-9_.-]{0,126}$")) throw new InvalidOperationException("Select a valid installed Mac printer queue.");
    }

    public static void ValidateOneLabel(string zpl)
    { if (ValidateLabelBatch(zpl) != 1) throw new InvalidOperationException("This action requires exactly one label."); }

    public static void ValidateQuantity(int quantity)
    { if (quantity is < 1 or > MaximumQuantity) throw new InvalidOperationException("Enter a whole number from 1 to 10,000 labels."); }

    /// <summary>
    /// Validating first guarantees exactly one ^PQ, for example ^PQ1,0,1,N with quantity 25 becomes
    /// ^PQ25,0,1,N. The result is not validated again.
    /// </summary>
    public static string WithQuantity(string zpl, int quantity)
    {
        ValidateQuantity(quantity);
        ValidateLabelBatch(zpl);
        return Regex.Replace(zpl, @"\^PQ[1-9][0-9]*,0,1,N", "^PQ" + quantity.ToString(CultureInfo.InvariantCulture) + ",0,1,N");
    }

    public static int ValidateLabelBatch(string zpl)
    {
        // Accepts at most 8,388,608 characters of printable ASCII plus tab, CR and LF.
        if (string.IsNullOrWhiteSpace(zpl) || zpl.Length > 8_388_608 || zpl.Any(c => c > 127 || (c < ' ' && c != '\n' && c != '\r' && c != '\t')))
            throw new InvalidOperationException("The ZPL label is empty, too large or contains unsupported characters.");
        var quantity = Regex.Match(zpl, @"\^PQ([1-9][0-9]*),0,1,N(?:\s|\^)");
        // Requires exactly one ^XA at the start, one ^XZ at the end and one ^PQ in the form
        // count,0,1,N. ^PW812 and ^LL406 are 4 × 203 and 2 × 203 dots, which is a 4 × 2-inch label
        // at 203 DPI.
        if (!zpl.Trim().StartsWith("^XA", StringComparison.Ordinal) || !zpl.Trim().EndsWith("^XZ", StringComparison.Ordinal)
            || Regex.Matches(zpl, @"\^XA").Count != 1 || Regex.Matches(zpl, @"\^XZ").Count != 1
            || Regex.Matches(zpl, @"\^PQ").Count != 1 || !quantity.Success || !Regex.IsMatch(zpl, @"\^PW812(?:\s|\^)")
            || !Regex.IsMatch(zpl, @"\^LL406(?:\s|\^)"))
            throw new InvalidOperationException("Print one 4 × 2-inch, 203 DPI label design with a valid copy quantity.");
        // Parsing fails only when the digits exceed the int range, for example ^PQ99999999999.
        if (!int.TryParse(quantity.Groups[1].Value, out var parsed)) throw new InvalidOperationException("The print quantity is too large.");
        ValidateQuantity(parsed);
        return parsed;
    }

    private static (string QueueName, int JobId) ParseReceipt(string receipt)
    {
        // NumberStyles.None allows digits only, with no sign or whitespace, and the anchors reject
        // any trailing text.
        var match = Regex.Match(receipt ?? "", @"\A([A-Za-z0-9_][A-Za-z0-9_.-]{0,126})-([1-9][0-9]*)\z");
        if (!match.Success || !int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            throw new InvalidOperationException("No valid Mac queue receipt is available. Review the printer queue manually.");
        return (match.Groups[1].Value, id);
    }

    /// <summary>
    /// Returns a state without throwing unless the receipt or title is malformed. The title must be
    /// "PELDELIN-" followed by 64 lowercase hex characters.
    /// </summary>
    public MacQueueProgress InspectJob(string receipt, string expectedTitle)
    {
        var (queue, jobId) = ParseReceipt(receipt);
        if (!Regex.IsMatch(expectedTitle ?? "", @"\APELDELIN-[a-f0-9]{64}\z"))
            throw new InvalidOperationException("The job identity is unavailable.");
        var job = _jobs.Read(jobId);
        if (job is null)
            return new MacQueueProgress("No longer listed", "The Mac queue no longer has this job. It may have reached the printer. Physical output is not confirmed.", false);
        // A job found by number must also match the id, the exact title and the printer path
        // /printers/queue; otherwise it is reported as unverifiable.
        if (job.Id != jobId || job.Title != expectedTitle || !Uri.TryCreate(job.PrinterUri, UriKind.Absolute, out var uri)
            || Uri.UnescapeDataString(uri.AbsolutePath) != "/printers/" + queue)
            return new MacQueueProgress("Cannot verify job", "This receipt cannot be matched to the original PELDELIN job. Check Printers & Scanners manually.", false);
        // The numbers follow the IPP job states pending, held, processing, stopped, canceled,
        // aborted and completed, and only 3 to 6 allow cancelling.
        return job.State switch
        {
            3 => new MacQueueProgress("Waiting in Mac queue", "Waiting to be sent. Some data may already have reached the printer.", true),
            4 => new MacQueueProgress("Held in Mac queue", "The queue is holding this job. Review the printer connection or queue settings.", true),
            5 => new MacQueueProgress("Sending to printer", "The Mac is processing or sending the job. Some or all labels may already be buffered in the Zebra.", true),
            6 => new MacQueueProgress("Stopped in Mac queue", "The job is stopped. Check the queue and the printer before continuing.", true),
            7 => new MacQueueProgress("Canceled in Mac queue", "The Mac queue canceled this job. Labels already sent may still print; verify physical output in History → Print outcome & recovery.", false),
            8 => new MacQueueProgress("Aborted in Mac queue", "The queue aborted this job. It may have produced labels. Review physical output before retrying.", false),
            9 => new MacQueueProgress("Finished in Mac queue", "The Mac finished sending this job. This does not confirm that every label physically printed.", false),
            _ => new MacQueueProgress("Queue status unavailable", "The Mac returned an unfamiliar state. Review Printers & Scanners; physical output is not confirmed.", false)
        };
    }

    /// <summary>
    /// Re-running InspectJob means cancel is only sent for a verified job that is still in a
    /// cancellable state. The full receipt is passed as the job id.
    /// </summary>
    public void CancelJob(string receipt, string expectedTitle)
    {
        var progress = InspectJob(receipt, expectedTitle);
        if (!progress.CanCancel) throw new InvalidOperationException(progress.Detail);
        var result = _commands.Run("/usr/bin/cancel", new[] { "-h", "/private/var/run/cupsd", receipt });
        if (result.ExitCode != 0) throw new InvalidOperationException("The Mac queue did not confirm the cancellation request. Check Printers & Scanners and the physical labels before any new print attempt.");
    }
}

/// Read-only queue state. It deliberately does not estimate Zebra tags remaining;
/// doing so from manually entered media length invites false confidence.
public sealed record MacQueueProgress(string State, string Detail, bool CanCancel)
{ public const string RemainingText = "Tags remaining: unavailable — the USB queue does not report physical label counts."; }
