/*
 * Bridges the app to a native updater library. Start registers a managed callback and records in
 * Available whether the library started. After that, Pending, Enabled and Check reach the library
 * only while Available is true. The library calls back into Prepare, and a shutdown hook does too
 * when an update is waiting, so the main window can get ready before installing; a refusal cancels
 * the shutdown. Start must run first because it sets Available and the lifetime that Prepare
 * reads.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls.ApplicationLifetimes;

namespace MelteFen.Mac;

internal static class AutomaticUpdates
{
    static IClassicDesktopStyleApplicationLifetime? _desktop;

    [DllImport("libPELDELINUpdater.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int peldelin_update_start(PrepareCallback callback);

    [DllImport("libPELDELINUpdater.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern void peldelin_update_check();

    [DllImport("libPELDELINUpdater.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int peldelin_update_automatic();

    [DllImport("libPELDELINUpdater.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern void peldelin_update_set_automatic(int enabled);

    [DllImport("libPELDELINUpdater.dylib", CallingConvention = CallingConvention.Cdecl)]
    private static extern int peldelin_update_pending();

    /// <summary>
    /// Held in a static field so the delegate handed to native code stays reachable and is not
    /// garbage-collected while the library may still invoke it.
    /// </summary>
    private static readonly PrepareCallback Callback = Prepare;
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int PrepareCallback();
    public static bool Available
    {
        get;
        private set;
    }

    public static bool Pending => Available && peldelin_update_pending() != 0;
    public static bool Enabled
    {
        get => Available && peldelin_update_automatic() != 0;
        set
        {
            if (Available)
            {
                peldelin_update_set_automatic(value ? 1 : 0);
            }
        }
    }

    public static void Start(IClassicDesktopStyleApplicationLifetime desktop)
    {
        _desktop = desktop;
        // Available stays false when the library is missing, lacks the entry point or has the
        // wrong binary format; any other exception escapes Start.
        try { Available = peldelin_update_start(Callback) != 0; }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            MacDiagnosticLog.Current?.Error(
                "Updates",
                "Start updater",
                error);
        }
        desktop.ShutdownRequested += (_, e) =>
        {
            // Quitting with an update pending is blocked only when Prepare reports 0, meaning the
            // main window declined or failed to prepare.
            if (Pending && Prepare() == 0)
            {
                e.Cancel = true;
            }
        };
    }

    private static int Prepare()
    {
        // Calls arriving off the UI thread are refused with 0, since Avalonia windows must only be
        // touched on that thread.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            return 0;
        }

        try
        {
            return _desktop?.MainWindow is not MainWindow window || window.PrepareForAutomaticUpdate() ? 1 : 0;
        }
        catch (Exception error)
        {
            MacDiagnosticLog.Current?.Error(
                "Updates",
                "Prepare installation",
                error);
            return 0;
        }
    }

    public static void Check()
    {
        if (!Available)
        {
            throw new InvalidOperationException(
                "Automatic updates are available in the packaged PELDELIN Tag Print app.");
        }

        peldelin_update_check();
    }

}
