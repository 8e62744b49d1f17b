/*
 * Builds the status notice, the proof preview dialog and the owner licensing page of the main
 * window, and keeps them in step with the workspace owner session. The status notice is a hidden
 * border: SetStatus shows it, and ClearStatus hides it when the dismiss button is pressed or an
 * eight-second timer fires. That timer runs only for non-error messages. BuildOwner builds the
 * owner page once. After that, RefreshOwner runs on a 15-second timer and after unlock, save and
 * lock. It switches between the locked and unlocked cards, reloads the license editor and
 * invalidates the proof when the license state changes. LoadLicense fills the editor from a cloned
 * record and stores a serialized baseline, so unsaved edits can be detected. SaveLicense then
 * validates, confirms and writes a fresh clone.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelteFen.Application;
using MelteFen.Domain;
using MelteFen.Printing;
using System.Globalization;
using System.Text.Json;
using System.Numerics;
using Avalonia.Controls.Documents;

namespace MelteFen.Mac;
#pragma warning disable CA1416
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Shows a modal window with the proof's raster PNG scaled to fit. The caption depends on
    /// whether the workspace is in production output, public demo or neither, and qrSummary adds a
    /// line only when it is non-null.
    /// </summary>
    private async Task ShowProofPreview(PdfLabelDocument proof,string title,string? qrSummary=null)
    {
        var dialog=new Window{Title=title,Width=920,Height=620,MinWidth=680,MinHeight=470,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        // The stream and bitmap are disposed when the method's scope ends, which is after the
        // dialog's task completes, so the image stays valid while the dialog is open.
        using var stream=new MemoryStream(proof.RasterPngBytes);
        using var bitmap=new Avalonia.Media.Imaging.Bitmap(stream);
        var body=new StackPanel{Margin=new Avalonia.Thickness(24),Spacing=18};
        body.Children.Add(Text(title,22,"#173D2C",FontWeight.SemiBold));
        body.Children.Add(new Image{Source=bitmap,Stretch=Stretch.Uniform,MaxHeight=430});
        body.Children.Add(Text(_workspace.ProductionOutput?"Label preview":_workspace.PublicDemo?"DEMO label · Not for product use":"Marked development proof · Not for production",13,"#65766C"));
        if(qrSummary!=null)body.Children.Add(Text(qrSummary,13,"#53665C"));
        var close=Button("Close",false);
        close.Click+=(_,_)=>dialog.Close();
        body.Children.Add(close);
        dialog.Content=Scroll(body);
        await dialog.ShowDialog(this);
    }
    private static void AddColumn(Grid grid,Control control,int column)
    {
        Grid.SetColumn(control,column);
        grid.Children.Add(control);
    }
    /// <summary>
    /// Builds the status border once and starts it hidden. _status is the shared text block that
    /// SetStatus and ClearStatus update.
    /// </summary>
    private Control BuildStatusNotice()
    {
        var content=new Grid{ColumnDefinitions=new ColumnDefinitions("*,Auto")};
        _status.VerticalAlignment=VerticalAlignment.Center;
        content.Children.Add(_status);
        var dismiss=Button("Dismiss",false);
        dismiss.Margin=new Thickness(16,0,0,0);
        dismiss.Click+=(_,_)=>
        {
            // Dismissing a backup reminder also records that dismissal for the workspace paths.
            // Any other message is only cleared.
            if((_status.Text??"").StartsWith("Backup reminder:"))BackupReminder.Dismiss(_workspace.Paths);
            ClearStatus();
        };
        Grid.SetColumn(dismiss,1);
        content.Children.Add(dismiss);
        _statusNotice=new Border{Child=content,Margin=new Thickness(28,20,28,0),Padding=new Thickness(16,10),CornerRadius=new CornerRadius(8),IsVisible=false};
        // Auto-clears non-error status after 8 seconds. The timer is stopped when the window
        // closes so it cannot tick afterwards.
        _statusTimer=new Avalonia.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(8)};
        _statusTimer.Tick+=(_,_)=>ClearStatus();
        Closed+=(_,_)=>_statusTimer.Stop();
        return _statusNotice;
    }
    private void ClearStatus()
    {
        // The null-conditional lets ClearStatus run before BuildStatusNotice has created the
        // timer.
        _statusTimer?.Stop();
        _status.Text="";
        if(_statusNotice!=null)_statusNotice.IsVisible=false;
    }
    private void SetStatus(string text,bool error=false)
    {
        _statusTimer?.Stop();
        // Splits on CR and LF, drops empty and repeated lines, and rejoins with LF. For example,
        // "Saved\r\nSaved\n\nDone" becomes "Saved\nDone", and null text becomes empty.
        _status.Text=string.Join("\n",(text??"").Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).Distinct());
        _status.Foreground=Brush(error?"#92382D":"#28503B");
        // Before the notice is built, only the text and colour are updated.
        if(_statusNotice==null)return;
        _statusNotice.Background=Brush(error?"#FBECE8":"#E8F1E9");
        _statusNotice.IsVisible=!string.IsNullOrWhiteSpace(text);
        // Errors stay until they are dismissed or replaced. For a success, the Stop above followed
        // by Start restarts the full 8-second interval on each call.
        if(!error&&_statusNotice.IsVisible)_statusTimer!.Start();
    }
    /// <summary>
    /// Serializes the editor controls' current values into one JSON array, so two snapshots can be
    /// compared by string equality. The expiry is reduced to its date part.
    /// </summary>
    private string LicenseKey()=>JsonSerializer.Serialize(new object?[]{_licenseActive.IsChecked,_licenseType.SelectedItem,_licenseTerm.SelectedItem,_licenseExpiry.SelectedDate?.Date,_companyLimit.Value,_licenseNotes.Text});
    /// <summary>
    /// Counts as dirty only when a baseline exists and the current fields differ from it.
    /// LoadLicense sets the baseline; locking clears it.
    /// </summary>
    private bool LicenseDirty=>_licenseBaseline!=null&&_licenseBaseline!=LicenseKey();
    private Control BuildOwner()
    {
        // Demo and customer installations get their own pages. Neither builds the owner controls
        // or starts the owner timer, and RefreshOwner handles both before touching owner state.
        if(_workspace.PublicDemo)return Scroll(Page("Use PELDELIN Tag Print for your company","Contact sales@fieldstonelabels.example for your private customer setup file. Quit and reopen the app, then add that file to use your licensed products and GTINs. The demo never changes an existing customer's data or license."));
        if(_workspace.IsCustomer)return BuildCustomerLicense();
        var page=Page("Owner controls","Manage this Mac installation using the existing Fieldstone Labels Owner credential.");
        page.Children.Add(Banner($"Mac development build · License settings govern marked test output. Production output remains unavailable in this build."));
        page.Children.Add(_ownerState);page.Children.Add(_licenseSummary);
        _ownerLocked.Children.Add(Field("OWNER PASSWORD",_ownerPassword));
        _ownerLocked.Children.Add(_unlockOwner);
        _ownerLocked.Children.Add(Text("This is the Windows application's existing Owner password. Operators cannot create, change or reset it here. Setup stores this Mac's security record in your login Keychain; database backups do not include it.",13,"#53665C"));
        var check=Button("Check Keychain access",false);
        _ownerLocked.Children.Add(check);
        check.Click+=(_,_)=>CheckOwnerKeychain(check);
        // Clicking and pressing Enter both reach UnlockOwner, whose _ownerBusy guard stops
        // overlapping attempts. On Enter the key is marked handled and the task is discarded.
        _unlockOwner.Click+=async(_,_)=>await UnlockOwner();
        _ownerPassword.KeyDown+=(_,e)=>{if(e.Key==Avalonia.Input.Key.Enter){e.Handled=true;_=UnlockOwner();}};
        _ownerLockedCard=Card(_ownerLocked);
        page.Children.Add(_ownerLockedCard);
        var lockButton=Button("Lock Owner controls",false);lockButton.Click+=(_,_)=>{_workspace.Owner.Lock();RefreshOwner();SetStatus("Owner controls locked.");};
        _ownerUnlocked.Children.Add(lockButton);
        _ownerUnlocked.Children.Add(Text("Owner session lasts 15 minutes. Regular label work does not need an unlocked owner session once Mac security is configured.",13,"#53665C"));
        _ownerUnlocked.Children.Add(_licenseActive);
        var grid=new Grid{ColumnDefinitions=new ColumnDefinitions("*,16,*")};
        grid.Children.Add(Field("LICENSE TYPE",_licenseType));var term=Field("TERM",_licenseTerm);Grid.SetColumn(term,2);grid.Children.Add(term);
        _ownerUnlocked.Children.Add(grid);
        _ownerUnlocked.Children.Add(Field("EXPIRATION DATE (UTC, VALID THROUGH THIS DATE)",_licenseExpiry));
        _licenseTerm.SelectionChanged+=LicenseTermChanged;
        _ownerUnlocked.Children.Add(Field("MAXIMUM COMPANY SLOTS",_companyLimit));
        _ownerUnlocked.Children.Add(Field("OWNER NOTES",_licenseNotes));
        var actions=new StackPanel{Orientation=Orientation.Horizontal,Spacing=12};
        var save=Button("Save license",true);var reload=Button("Reload saved license",false);
        actions.Children.Add(save);actions.Children.Add(reload);
        _ownerUnlocked.Children.Add(actions);
        save.Click+=async(_,_)=>await SaveLicense();
        reload.Click+=(_,_)=>LoadLicense();
        _ownerUnlocked.Children.Add(Text("Company names, activation and slot release are under Companies. Deactivated companies still use a slot. Released identities remain in History.",13,"#53665C"));
        _ownerUnlocked.Children.Add(Field("LICENSING AUDIT · MOST RECENT 200 EVENTS (UTC)",_ownerAudit));
        _ownerUnlockedCard=Card(_ownerUnlocked);
        page.Children.Add(_ownerUnlockedCard);
        // Polls with load=false so an open editor is not reloaded over edits. A lock-state change,
        // such as the session ending, is still picked up.
        _ownerTimer=new Avalonia.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(15)};
        _ownerTimer.Tick+=(_,_)=>RefreshOwner(false);
        _ownerTimer.Start();
        Closed+=(_,_)=>_ownerTimer.Stop();
        RefreshOwner();
        return Scroll(page);
    }
    /// <summary>
    /// Syncs every owner-related control with the session and the stored license. load=false skips
    /// the reload of an already unlocked editor.
    /// </summary>
    private void RefreshOwner(bool load=true)
    {
        if(_workspace.PublicDemo)return;
        if(_workspace.IsCustomer){RefreshCustomerLicense();return;}
        var unlocked=_workspace.Owner.IsUnlocked;
        var state=_workspace.Owner.Assess();
        _ownerState.Text=state.Message;
        var record=_workspace.Repository.GetLicenseRecord();
        var license=_workspace.Owner.CurrentLicense;
        // If the record is null, the installation ID and the slot maximum print as empty text.
        _licenseSummary.Text=MelteFen.Application.LicenseStatusFormatter.Format(record,license)+"\nInstallation ID: "+record?.InstallationId+"\nCompany slots: "+_workspace.Repository.GetConsumedLicensedCompanyCount()+" of "+record?.MaximumCompanyCount;
        _labelLicense.Text=license.PrintingAllowed?((_workspace.ProductionOutput?"License permits label output. ":"License permits marked development output. ")+(license.NearExpiration?license.Message:"")):license.Message;
        _ownerLockedCard!.IsVisible=!unlocked;_ownerUnlockedCard!.IsVisible=unlocked;
        // Fingerprints printing permission, expiry and the record's modification time. When the
        // fingerprint changes between refreshes, the cached proof is discarded, and lot rows are
        // redrawn unless a lot operation is busy. The first refresh only stores it.
        var licenseState=JsonSerializer.Serialize(new object?[]{license.PrintingAllowed,license.Expired,record?.ModifiedUtc});
        if(_lastLicenseState!=null&&_lastLicenseState!=licenseState)
        {
            _proofKey=null;InvalidateProof();if(!_lotBusy)RenderLotRows();
        }
        _lastLicenseState=licenseState;
        _unlockOwner.Content=state.BootstrapAllowed?"Set up this Mac and unlock":"Unlock Owner controls";
        // Unlocking is possible only when no unlock is running and security is either configured
        // or open to bootstrap. The password box follows the button.
        _unlockOwner.IsEnabled=!_ownerBusy&&(state.State==OwnerSecurityState.Configured||state.BootstrapAllowed);
        _ownerPassword.IsEnabled=_unlockOwner.IsEnabled;
        // Parses as (load && !LicenseDirty) || !_ownerWasUnlocked. A timer tick while already
        // unlocked does not reload, but the first refresh after unlocking always loads.
        if(unlocked&&(load&&!LicenseDirty||!_ownerWasUnlocked))LoadLicense();
        if(!unlocked)
        {
            // Locking discards editor state and the baseline. The status message appears only on
            // the change from unlocked to locked.
            _editingLicense=null;_licenseBaseline=null;_licenseNotes.Text="";_ownerAudit.Text="";
            if(_ownerWasUnlocked)
            {
                RefreshCompanyEditor(_editingCompany?.CompanyId);
                SetStatus("Owner controls locked. Unsaved owner changes were discarded.");
            }
        }
        // The company editor is refreshed on every change of lock state, so it reflects owner
        // permissions.
        if(unlocked!=_ownerWasUnlocked)RefreshCompanyEditor(_editingCompany?.CompanyId);
        _ownerWasUnlocked=unlocked;
        // Saving a proof needs both an existing proof and a license that allows printing.
        _saveProof.IsEnabled=_proof!=null&&license.PrintingAllowed;
        UpdatePrintButtons();UpdateBackupButtons();
    }
    /// <summary>
    /// Calls RequireOwner first, then edits a clone so the repository's record is untouched. The
    /// baseline is taken after the controls are filled, so a fresh load is never dirty.
    /// </summary>
    private void LoadLicense()
    {
        _workspace.Owner.RequireOwner();
        _editingLicense=_workspace.Repository.GetLicenseRecord().Clone();
        _licenseActive.IsChecked=_editingLicense.Active;_licenseType.SelectedItem=_editingLicense.LicenseType;_licenseTerm.SelectedItem=_editingLicense.TermType;
        _licenseExpiry.SelectedDate=_editingLicense.ExpirationDateUtc;_companyLimit.Value=_editingLicense.MaximumCompanyCount;
        _licenseNotes.Text=_editingLicense.Notes??"";
        _licenseBaseline=LicenseKey();
        // Each audit entry becomes a line such as "2024-01-02 03:04:05 UTC · EventType" followed
        // by its description, and entries are separated by blank lines.
        _ownerAudit.Text=string.Join("\n\n",_workspace.Owner.Audit().Select(a=>a.TimestampUtc.ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture)+" UTC · "+a.EventType+"\n"+a.Description));
    }
    private async Task UnlockOwner()
    {
        if(_ownerBusy)return;
        // The password is copied and the box cleared before any await, and the button is disabled
        // so a second attempt cannot start.
        _ownerBusy=true;_unlockOwner.IsEnabled=false;var password=_ownerPassword.Text;_ownerPassword.Text="";
        try
        {
            // Enrollment is decided before unlocking, and Unlock runs on the thread pool so the UI
            // stays responsive.
            var enroll=_workspace.Owner.Assess().BootstrapAllowed;
            await Task.Run(()=>_workspace.Owner.Unlock(password,enroll));
            // This refresh runs while _ownerBusy is still true, so the button stays disabled until
            // the finally block's refresh re-enables it.
            RefreshOwner();SetStatus("Owner controls unlocked for 15 minutes.");
        }
        catch(Exception ex){_workspace.Diagnostics.Error("Application","MainWindow.Owner",ex);RefreshOwner();SetStatus(ex.Message,true);}
        finally{password=null;_ownerBusy=false;RefreshOwner(false);}
    }
    private async Task SaveLicense()
    {
        try
        {
            RequireCompanyEditReady();
            _workspace.Owner.RequireOwner();
            if(_editingLicense==null)return;
            var record=_editingLicense.Clone();record.Active=_licenseActive.IsChecked==true;
            record.LicenseType=(LicenseType)_licenseType.SelectedItem!;record.TermType=(LicenseTermType)_licenseTerm.SelectedItem!;
            // The expiry is kept only for the Expiring term; any other term clears it.
            record.ExpirationDateUtc=record.TermType==LicenseTermType.Expiring?_licenseExpiry.SelectedDate?.Date:null;
            // A null slot value becomes 0, and fractional values such as 2.5 are rejected, while
            // 3.0 is accepted as 3.
            var requestedLimit=_companyLimit.Value??0m;if(requestedLimit!=decimal.Truncate(requestedLimit))throw new InvalidOperationException("Enter a whole number of company slots.");
            record.MaximumCompanyCount=(int)requestedLimit;record.Notes=_licenseNotes.Text;
            if(record.TermType==LicenseTermType.Expiring&&record.ExpirationDateUtc==null)throw new InvalidOperationException("Choose an expiration date.");
            // Any term other than Perpetual is summarised with its expiry date.
            var term=record.TermType!=LicenseTermType.Perpetual?"Expires "+record.ExpirationDateUtc?.ToString("yyyy-MM-dd")+" UTC":"Perpetual";
            if(!await ConfirmOwnerAction("Save license",(record.Active?"Active":"Inactive")+" · "+record.LicenseType+" · "+term+"\nMaximum companies: "+record.MaximumCompanyCount+"\n\nThese settings apply immediately to new output. Earlier History is retained.","Save license"))return;
            // Checked again because other UI events can run while the confirmation dialog is
            // awaited.
            RequireCompanyEditReady();
            // Passes the ModifiedUtc of the record as originally loaded along with the new record.
            // The method then reloads the editor and refreshes the page so the new baseline is
            // taken.
            _workspace.Owner.SaveLicense(record,true,_editingLicense.ModifiedUtc);LoadLicense();RefreshOwner();
            RefreshCompanyEditor(_editingCompany?.CompanyId);
            // Clearing the proof key forces a fresh preview before any output under the new
            // settings.
            _proofKey=null;InvalidateProof();
            SetStatus("License saved and audited. Generate a fresh preview before new output.");
        }
        catch(Exception ex){_workspace.Diagnostics.Error("Application","MainWindow.Owner",ex);SetStatus(ex.Message,true);}
    }
    /// <summary>
    /// Returns true only when the confirm button closes the dialog. Cancel passes false, and
    /// closing it any other way yields the default, false.
    /// </summary>
    private async Task<bool> ConfirmOwnerAction(string title,string message,string action)
    {
        var dialog=new Window{Title=title,Width=550,Height=340,CanResize=false,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var body=new StackPanel{Margin=new Avalonia.Thickness(24),Spacing=18};body.Children.Add(Text(title,22,"#173D2C"));body.Children.Add(Text(message,14,"#53665C"));
        var buttons=new StackPanel{Orientation=Orientation.Horizontal,Spacing=12};var cancel=Button("Cancel",false);var confirm=Button(action,false);
        cancel.Click+=(_,_)=>dialog.Close(false);confirm.Click+=(_,_)=>dialog.Close(true);
        buttons.Children.Add(cancel);buttons.Children.Add(confirm);body.Children.Add(buttons);dialog.Content=Scroll(body);return await dialog.ShowDialog<bool>(this);
    }
}
#pragma warning restore CA1416
