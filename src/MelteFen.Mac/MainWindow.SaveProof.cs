/*
 * Writes the current label proof to a PDF file the user picks, without printing it. The proof is
 * taken from `_proof`. The title and suggested file name in the save dialog depend on the
 * workspace mode. The file is written only after an output lease is acquired and the selected pack
 * passes the workspace's customer-pack check. Any failure is logged and shown in the status line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using MelteFen.Domain;
using MelteFen.Infrastructure;
using MelteFen.Printing;

namespace MelteFen.Mac;

public sealed partial class MainWindow : Window
{
    private async Task SaveProofAsync()
    {
        // The proof reference is copied before any await, so later changes to `_proof` while the
        // dialog is open do not change the bytes that get saved.
        PdfLabelDocument? p = _proof;
        if (p is null)
            return;
        try
        {
            // The result is 0 when nothing is selected or the selection is not a
            // `ProductConfiguration`; that value still goes to `RequireCustomerPack` below.
            long pack = (_labelPack.SelectedItem as ProductConfiguration)?.Id ?? 0;
            Avalonia.Platform.Storage.IStorageProvider sp = StorageProvider;
            Avalonia.Platform.Storage.FilePickerSaveOptions opts
                = new()
                {
                    Title = _workspace.PublicDemo
                        ? "Save DEMO label PDF"
                        : _workspace.ProductionOutput
                            ? "Save label PDF"
                            : "Save development PDF",
                    SuggestedFileName = _workspace.PublicDemo
                        ? "PELDELIN_DEMO_Label.pdf"
                        : _workspace.ProductionOutput
                            ? "PELDELIN_Label.pdf"
                            : "PELDELIN_Mac_Development_Proof.pdf",
                    DefaultExtension = "pdf",
                    ShowOverwritePrompt = true,
                    FileTypeChoices = new[]
                    {
                        new Avalonia.Platform.Storage.FilePickerFileType("PDF document")
                            { Patterns = new[] { "*.pdf" } }
                    }
                };
            Avalonia.Platform.Storage.IStorageFile? file = await sp.SaveFilePickerAsync(opts);
            if (file is null)
                return;
            using IDisposable _ = _workspace.AcquireOutputLease();
            // The pack check runs while the lease is held and before the file is opened, so a
            // rejected pack throws into the catch block with nothing written.
            _workspace.RequireCustomerPack(pack);
            using System.IO.Stream s = await file.OpenWriteAsync();
            // Truncating matters when an existing, longer file is overwritten; otherwise its
            // trailing bytes would stay after the new PDF.
            s.SetLength(0);
            await s.WriteAsync(p.PdfBytes);
            SetStatus("PDF saved. No print job was submitted.");
        }
        catch (Exception ex)
        {
            _workspace.Diagnostics.Error("Application", "MainWindow", ex);
            SetStatus(ex.Message, true);
        }
    }
}
