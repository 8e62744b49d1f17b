/*
 * Drives the customer-license panel of the main window: activating or renewing a license, checking
 * it, and redrawing every control that depends on it. ActivateCustomer and CheckCustomerLicense
 * return early if any busy flag is set. Otherwise each sets _customerBusy, redraws so the panel
 * shows the busy state, awaits the license client, and in finally clears the flag and redraws
 * again. RefreshCustomerLicense reads the evaluated license each time. When the entitlement
 * sequence or allowed state changes, it also drops the cached proof.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MelteFen.Domain;
using MelteFen.Licensing;
using MelteFen.Printing;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelteFen.Mac;

public sealed partial class MainWindow
{
    async Task ActivateCustomer()
    {
        // The method does nothing while another long operation holds its busy flag.
        if (_customerBusy || _outputBusy || _lotBusy || _backupBusy || _printerBusy) return;
        _customerBusy = true;
        // The typed code is read and the box cleared before any await, so the code is not left on
        // screen whether activation succeeds or fails.
        var code = _activationCode.Text ?? "";
        _activationCode.Text = "";
        // Redraws with _customerBusy already set, which disables the activate and check buttons
        // and shows "Checking license…".
        RefreshCustomerLicense();
        try
        {
            // An offline client is renewed from a signed file the user picks; an online client
            // activates with the typed code and this Mac's name.
            if (_workspace.CustomerLicense.IsOffline)
            {
                var files = await StorageProvider.OpenFilePickerAsync(new()
                {
                    Title = "Apply signed renewal", AllowMultiple = false,
                    FileTypeFilter = [new("PELDELIN license") { Patterns = ["*.ptilicense"] }]
                });
                // Cancelling the picker just returns; the finally block still clears the busy flag
                // and redraws.
                if (files.Count == 0) return;
                // A picked file with no local path throws here, and the catch block shows that
                // message as the status.
                _workspace.CustomerLicense.ApplySignedRenewalFile(
                    files[0].TryGetLocalPath() ?? throw new InvalidOperationException("Download the license file to this Mac first."));
            }
            else
                await _workspace.CustomerLicense.ActivateAsync(code, Environment.MachineName);
            // While a restore is pending the workspace is not synced or redrawn, and the status
            // asks the user to reopen the app instead.
            if (!_workspace.Backups.HasPendingRestore)
            {
                _workspace.SyncCustomerLicense();
                RefreshAfterCompanyChange();
            }
            SetStatus(_workspace.Backups.HasPendingRestore
                ? "License renewed. Reopen the app to finish the scheduled restore."
                : "License updated.");
        }
        catch (Exception ex)
        {
            _workspace.Diagnostics.Error("Application", "MainWindow.CustomerLicense", ex);
            SetStatus(ex.Message, true);
            _lockNotice.Text = ex.Message;
        }
        finally
        {
            _customerBusy = false;
            RefreshCustomerLicense();
            RefreshWorkspaceAccess();
        }
    }

    /// <summary>
    /// Also skipped for non-customer workspaces and while a restore is pending; force is passed
    /// straight to the client's check.
    /// </summary>
    async Task CheckCustomerLicense(bool force)
    {
        if (!_workspace.IsCustomer || _customerBusy || _outputBusy ||
            _lotBusy || _backupBusy || _printerBusy || _workspace.Backups.HasPendingRestore) return;
        _customerBusy = true;
        RefreshCustomerLicense();
        try
        {
            // Comparing the synced sequence before and after lets the views be rebuilt only when
            // the check actually changed the license.
            var priorSequence = _workspace.SyncedCustomerSequence;
            await _workspace.CustomerLicense.CheckAsync(force);
            _workspace.SyncCustomerLicense();
            // Unsaved product, pack or company edits block the rebuild, so open editors are not
            // redrawn over pending changes.
            if (priorSequence != _workspace.SyncedCustomerSequence &&
                !ProductDirty && !PackDirty && !CompanyDirty)
            {
                RefreshAfterCompanyChange();
                RefreshCompanyEditor(_editingCompany?.CompanyId);
            }
        }
        catch (Exception ex)
        {
            _workspace.Diagnostics.Error("Application", "MainWindow.CustomerLicense", ex);
            SetStatus(ex.Message, true);
        }
        finally
        {
            _customerBusy = false;
            RefreshCustomerLicense();
            RefreshWorkspaceAccess();
        }
    }

    void RefreshCustomerLicense()
    {
        var client = _workspace.CustomerLicense;
        var license = client.Evaluate();
        var e = license.Entitlement;
        _customerSummary.Text = e is null ? "This Mac has not been activated."
            : e.CustomerName + "\n" +
              $"{e.Companies.Count(c => !c.Released)} of {e.CompanyLimit} companies assigned · Unlimited Macs" +
              $"\nStatus: {e.Status}\nValid through: {e.LicenseExpiresUtc?.AddSeconds(-1).ToLocalTime().ToString("g") ?? "Perpetual"}" +
              (client.IsOffline
                  ? "\nLicense issued: " + e.IssuedUtc.ToLocalTime().ToString("g")
                  : "\nLast successful check: " + e.IssuedUtc.ToLocalTime().ToString("g"));
        // The code field exists only for unactivated online clients; the button also stays visible
        // for offline clients, where it applies a renewal file.
        _activationField.IsVisible = !client.IsOffline && !client.Activated;
        _activateCustomer.IsVisible = client.IsOffline || !client.Activated;
        _activateCustomer.IsEnabled = !_customerBusy && !_outputBusy && !_lotBusy && !_backupBusy &&
            !_printerBusy && !_workspace.Backups.HasPendingRestore;
        _checkCustomer.IsEnabled = !_customerBusy && client.Activated;
        _customerCheck.Text = _customerBusy ? "Checking license…" : license.Allowed
            ? (client.IsOffline ? "Offline license verified." : client.LastCheckMessage) : license.Message;
        _lockCustomerAdmin.IsVisible = client.IsOffline && client.AdminUnlocked;
        _labelLicense.Text = license.Allowed ? "" : license.Message;
        _labelLicense.IsVisible = !license.Allowed;
        // For example, sequence 7 and allowed gives "7:True"; with no entitlement the sequence
        // part is empty, giving ":False".
        var state = e?.Sequence + ":" + license.Allowed;
        // The first call only records the state; each later change discards the proof and its key,
        // and redraws lot rows unless a lot operation is running.
        if (_lastLicenseState is not null && _lastLicenseState != state)
        {
            _proofKey = null;
            InvalidateProof();
            if (!_lotBusy) RenderLotRows();
        }
        _lastLicenseState = state;
        _saveProof.IsEnabled = _proof is not null && _workspace.Owner.CurrentLicense.PrintingAllowed;
        UpdatePrintButtons();
        UpdateBackupButtons();
    }

}
