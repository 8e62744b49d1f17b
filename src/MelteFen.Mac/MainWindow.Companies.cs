/*
 * Builds the Companies page and drives its company name editor, then keeps the product-company
 * picker, the product list and the backup review and restore flow in step with it. Customer and
 * demo workspaces get a review-only layout, and other workspaces get save, new,
 * activate/deactivate and slot-release controls. The editor compares the name field with a
 * baseline captured on load to detect unsaved edits. The `_loadingCompanyEditor` and
 * `_loadingCompanies` flags stop programmatic selection changes from re-entering the selection
 * handlers. Every company change ends by refreshing the company list and then labels, product
 * companies, lot choices and History.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MelteFen.Domain;

namespace MelteFen.Mac
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// The editor counts as dirty only after LoadCompany has set a baseline, so before the
        /// first load it is never dirty. For example, a baseline of "North" with the field reading
        /// "North Co" is dirty, and a null field text is treated as "".
        /// </summary>
        private bool CompanyDirty => _companyBaseline != null && _companyBaseline != (_companyName.Text ?? "");

        private Control BuildCompanies()
        {
            // Customer and demo workspaces return early with a layout that has no save, new,
            // toggle or release buttons. The name field's read-only state still comes from
            // LoadCompany.
            if (_workspace.IsCustomer || _workspace.PublicDemo)
            {
                var customer = Page("Companies", _workspace.PublicDemo
                    ? "Sample company used for demonstration labels."
                    : "Review the companies assigned to your customer license.");
                customer.Children.Add(Banner(_workspace.PublicDemo
                    ? "This sample company stays separate from licensed customer workspaces."
                    : _workspace.CustomerLicense.IsOffline
                    ? "For changes to company names or your allowance, contact ObtaTia and import the updated license under Customer license."
                    : "Your provider manages company names, assignments and limits. Changes apply when this Mac checks its license."));
                var c = new StackPanel { Spacing = 14, MaxWidth = 800 };
                c.Children.Add(Field("COMPANY", _companies));
                c.Children.Add(_companyDetails);
                c.Children.Add(Field("COMPANY NAME", _companyName));
                c.Children.Add(_companyCapacity);
                var check = Button(_workspace.CustomerLicense?.IsOffline == true
                    ? "Verify license" : "Check license now", false);
                check.Click += async (_, __) => await CheckCustomerLicense(true);
                if (!_workspace.PublicDemo) c.Children.Add(check);
                customer.Children.Add(Card(c));
                // The selection handler is attached in both layouts so that choosing a company
                // loads it through the dirty check in SelectCompanyEditor.
                _companies.SelectionChanged += async (_, __) => await SelectCompanyEditor();
                return Scroll(customer);
            }
            var outer = Page("Companies", "Set the company name used on future labels and manage availability for new jobs.");
            outer.Children.Add(Banner(_workspace.IsCustomer
                ? _workspace.CustomerLicense.IsOffline
                    ? "Your provider manages company assignments and limits. Apply a newer signed renewal from your provider to change them. No admin passcode is needed."
                    : "Your provider manages company assignments and limits. Choose Check license now under Customer license to receive changes."
                : "Development workspace only · Unlock Owner controls to add, rename or deactivate companies."));
            // The editable layout shares the same `_companies`, `_companyDetails`, `_companyName`
            // and `_companyCapacity` controls as the review layout. Only the buttons and help
            // texts differ.
            var card = new StackPanel { Spacing = 14, MaxWidth = 740, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
            card.Children.Add(Field("COMPANY", _companies));
            card.Children.Add(_companyDetails);
            card.Children.Add(Field("COMPANY NAME", _companyName));
            card.Children.Add(Text("This is the responsible party on labels. Facility/location and growing origin stay on each pack. Renaming keeps products and packs attached to this company; earlier History keeps its original name and label.",
                13, "#53665C"));
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
            row.Children.Add(_saveCompany); row.Children.Add(_newCompany); row.Children.Add(_toggleCompany);
            card.Children.Add(row);
            card.Children.Add(_releaseCompany);
            _releaseCompany.Click += async (_, __) => await ReleaseCompany();
            var refreshCompany = Button("Reload saved companies", false);
            card.Children.Add(refreshCompany);
            card.Children.Add(_companyCapacity);
            card.Children.Add(Text("Deactivation hides a company from new label jobs without deleting its products or History. It retains its company slot. Slot release and license-limit changes require owner controls.",
                13, "#53665C"));
            outer.Children.Add(Card(card));
            _companies.SelectionChanged += async (_, __) => await SelectCompanyEditor();
            _newCompany.Click += async (_, __) =>
            {
                // Leaving unsaved name edits requires confirmation before the editor switches to
                // new-company mode.
                if (CompanyDirty && !await ConfirmDiscard()) return;
                // The selection is cleared with the loading flag set so that SelectCompanyEditor
                // returns early instead of prompting again. LoadCompany(null) then puts the editor
                // into new-company mode.
                _loadingCompanyEditor = true; _companies.SelectedItem = null; _loadingCompanyEditor = false;
                LoadCompany(null); _companyName.Focus();
            };
            _saveCompany.Click += (_, __) => SaveCompany();
            _toggleCompany.Click += async (_, __) => await ToggleCompany();
            refreshCompany.Click += async (_, __) =>
            {
                // A reload happens only when nothing is unsaved or the user agrees to discard. It
                // reselects the company being edited, or passes null when in new-company mode.
                if (!CompanyDirty || await ConfirmDiscard())
                    Try(() => RefreshCompanyEditor(_editingCompany?.CompanyId));
            };
            return Scroll(outer);
        }

        private void RefreshCompanyEditor(string preferred = null)
        {
            // The flag stays set for the whole rebuild, and the finally block clears it even if
            // loading throws. Assigning ItemsSource and SelectedItem therefore never runs the
            // dirty prompt.
            _loadingCompanyEditor = true;
            try
            {
                // Inactive companies are listed too, so they can still be selected and
                // reactivated.
                var companies = _workspace.Companies.Companies(includeInactive: true);
                _companies.ItemsSource = companies;
                // DevelopmentCompanyService.SelectCompany picks the entry to show from the fresh
                // list and the preferred company id.
                _companies.SelectedItem = DevelopmentCompanyService.SelectCompany(companies, preferred);
                LoadCompany(_companies.SelectedItem as LicensedCompany);
            }
            finally { _loadingCompanyEditor = false; }
        }

        private void LoadCompany(LicensedCompany company)
        {
            // `_editingCompany` is null in new-company mode. SaveCompany uses that to choose
            // between Add and Rename.
            _editingCompany = company;
            _companyName.Text = company?.CompanyName ?? "";
            // The baseline is read back from the field after assignment, so CompanyDirty is false
            // immediately after any load.
            _companyBaseline = _companyName.Text ?? "";
            var used = _workspace.Repository.GetConsumedLicensedCompanyCount();
            // When no license record exists, the allowance is 0, which disables New and disables
            // Save in new-company mode.
            var allowed = _workspace.Repository.GetLicenseRecord()?.MaximumCompanyCount ?? 0;
            bool authorized = _workspace.Companies.CanEdit;
            // For example, with 3 slots used and 3 allowed, New is off, and Save is on only for an
            // existing company that has not released its slot. That allows a rename but not an
            // add.
            _newCompany.IsEnabled = authorized && used < allowed;
            _saveCompany.IsEnabled = authorized && (company != null ? !company.SlotReleased : used < allowed);
            // The name field is editable exactly when Save is enabled, so a read-only field never
            // holds edits that cannot be saved.
            _companyName.IsReadOnly = !_saveCompany.IsEnabled;
            _toggleCompany.IsEnabled = authorized && company != null && !company.SlotReleased;
            // Release follows the toggle's enabled state. ReleaseCompany additionally requires
            // owner rights when it runs.
            _releaseCompany.IsEnabled = _toggleCompany.IsEnabled;
            _toggleCompany.Content = company?.Active == true ? "Deactivate company" : "Activate company";
            // The product count includes inactive products because `true` is passed, matching the
            // list shown on the product page.
            var products = company == null ? 0 : _workspace.Companies.Products(company.CompanyId, true).Count;
            _companyDetails.Text = company == null
                ? "New company · Save the name before creating products."
                : company.LicenseStatus + " · " + products + (products == 1 ? " product" : " products") +
                  (_workspace.IsCustomer ? "" : "\nCompany ID: " + company.CompanyId);
            // The capacity text is set in order of increasing priority. The slot count comes
            // first, then the unauthorized message, then the customer text, and the demo text
            // overrides all of them.
            _companyCapacity.Text = used + " of " + allowed + " company slots assigned." + (used >= allowed ? " Rename an existing company to update its label name. Change capacity under Owner controls." : "");
            if (!authorized)
                _companyCapacity.Text = "Unlock Owner controls to change companies in this Mac workspace.";
            if (_workspace.IsCustomer)
                _companyCapacity.Text = used + " of " + allowed + " company slots assigned across your Macs. Contact your provider for changes.";
            if (_workspace.PublicDemo)
                _companyCapacity.Text = "Sample workspace · All label output is marked DEMO.";
            // For customers, the new-company wording is replaced, because customers cannot add
            // companies.
            if (_workspace.IsCustomer && company == null)
                _companyDetails.Text = "Choose a company to review its assigned details.";
        }

        private async System.Threading.Tasks.Task SelectCompanyEditor()
        {
            // Programmatic selection changes made while a loading flag is set are ignored here.
            if (_loadingCompanyEditor) return;
            // The requested item is captured before the await because the list selection has
            // already moved. If the user keeps their edits, the selection is put back on
            // `_editingCompany` under the loading flag.
            var requested = _companies.SelectedItem as LicensedCompany;
            if (CompanyDirty && !await ConfirmDiscard())
            {
                _loadingCompanyEditor = true; _companies.SelectedItem = _editingCompany; _loadingCompanyEditor = false;
                return;
            }
            LoadCompany(requested);
        }

        /// <summary>
        /// This throws rather than returning, so callers stop and Try or the catch blocks report
        /// the message. It blocks changes during output, printing or lot work, and while product or
        /// pack edits are unsaved.
        /// </summary>
        private void RequireCompanyEditReady()
        {
            if (_outputBusy || _printerBusy || _lotBusy)
                throw new InvalidOperationException("Wait for the current output operation before changing a company.");
            if (ProductDirty || PackDirty) throw new InvalidOperationException("Save or discard your product and pack changes before changing a company.");
        }

        /// <summary>
        /// Errors from the readiness check, Add or Rename go to Try, so the list is refreshed only
        /// after a successful save.
        /// </summary>
        private void SaveCompany()
        {
            Try(() =>
            {
                RequireCompanyEditReady();
                var id = _editingCompany?.CompanyId;
                // A null id means new-company mode. Add returns the created company, whose id is
                // then used to select it after the refresh.
                if (id == null) id = _workspace.Companies.Add(_companyName.Text).CompanyId;
                else _workspace.Companies.Rename(id, _companyName.Text);
                RefreshCompanyEditor(id);
                RefreshAfterCompanyChange();
                SetStatus("Company saved. Generate a fresh preview to check its label name. Earlier History is unchanged.");
            });
        }

        /// <summary>
        /// Only deactivation asks for confirmation. Activation applies immediately.
        /// </summary>
        private async System.Threading.Tasks.Task ToggleCompany()
        {
            try
            {
                RequireCompanyEditReady();
                // Status changes are refused while the name is dirty, because the refresh would
                // reload and drop the unsaved text.
                if (CompanyDirty) throw new InvalidOperationException("Save or reload the company name before changing its status.");
                if (_editingCompany == null) return;
                var id = _editingCompany.CompanyId;
                bool active = !_editingCompany.Active;
                if (!active && !await ConfirmCompanyDeactivation(_editingCompany.CompanyName)) return;
                // Readiness is checked again after the dialog, since output work or product edits
                // may have started while it was open.
                RequireCompanyEditReady();
                _workspace.Companies.SetActive(id, active);
                RefreshCompanyEditor(id);
                RefreshAfterCompanyChange();
                SetStatus(active ? "Company activated for new label jobs." : "Company deactivated. Products, History and its company slot are retained.");
            }
            catch (Exception ex) { _workspace.Diagnostics.Error("Application", "MainWindow.Companies", ex); SetStatus(ex.Message, true); }
        }

        /// <summary>
        /// Owner rights are checked before the confirmation dialog so that non-owners never see it.
        /// An already released company returns silently.
        /// </summary>
        private async System.Threading.Tasks.Task ReleaseCompany()
        {
            try
            {
                RequireCompanyEditReady();
                _workspace.Owner.RequireOwner();
                if (CompanyDirty) throw new InvalidOperationException("Save or reload the company name first.");
                if (_editingCompany == null || _editingCompany.SlotReleased) return;
                var id = _editingCompany.CompanyId;
                if (!await ConfirmOwnerAction("Release company slot", "Release " + _editingCompany.CompanyName +
                    "?\n\nThis permanently retires this company identity from new jobs and frees one slot. Its products and History stay saved. Ordinary controls cannot reactivate it or reuse its name.", "Release slot")) return;
                // Readiness is rechecked after the await, as in ToggleCompany.
                RequireCompanyEditReady();
                _workspace.Owner.ReleaseCompanySlot(id, true);
                RefreshCompanyEditor(id);
                RefreshAfterCompanyChange();
                // The owner view is refreshed as well, because releasing a slot changes the slot
                // counts it shows.
                RefreshOwner(true);
                SetStatus("Company slot released. Products and History are retained.");
            }
            catch (Exception ex) { _workspace.Diagnostics.Error("Application", "MainWindow.Companies", ex); SetStatus(ex.Message, true); }
        }

        /// <summary>
        /// The Keep active button closes the dialog with false and Deactivate closes it with true.
        /// That value is the task's result.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ConfirmCompanyDeactivation(string name)
        {
            var dialog = new Window { Title = "Deactivate company", Width = 520, Height = 270, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var c = new StackPanel { Margin = new Avalonia.Thickness(24), Spacing = 16 };
            c.Children.Add(Text("Deactivate " + name + "?", 20, "#173D2C"));
            c.Children.Add(Text("New label jobs will be blocked for this company. Products, History and its company slot remain saved. You can activate it again.", 14, "#53665C"));
            var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
            var keep = Button("Keep active", false);
            var confirm = Button("Deactivate", false);
            keep.Click += (_, __) => dialog.Close(false);
            confirm.Click += (_, __) => dialog.Close(true);
            row.Children.Add(keep); row.Children.Add(confirm); c.Children.Add(row);
            dialog.Content = Scroll(c);
            return await dialog.ShowDialog<bool>(this);
        }

        /// <summary>
        /// After any company change, labels, product companies, lot choices and History are
        /// reloaded in that order. Each of them can show company names or status.
        /// </summary>
        private void RefreshAfterCompanyChange()
        {
            ReloadLabels();
            RefreshProductCompanies();
            RefreshLotChoices();
            RefreshHistory();
        }

        private void RefreshProductCompanies()
        {
            // The current company and product are remembered before the list is rebuilt so both
            // can be reselected afterwards. The product id 0L stands for no product being edited.
            var selectedCompany = (_productCompany.SelectedItem as LicensedCompany)?.CompanyId;
            var selectedProductId = _editingProduct?.Id ?? 0L;
            _loadingCompanies = true;
            try
            {
                var companies = _workspace.Companies.Companies(includeInactive: true);
                _productCompany.ItemsSource = companies;
                _productCompany.SelectedItem = DevelopmentCompanyService.SelectCompany(companies, selectedCompany);
                // The picker is disabled when there is at most one company, since there is nothing
                // to choose.
                _productCompany.IsEnabled = companies.Count > 1;
                // This records the accepted selection. SelectProductCompany restores it when the
                // user declines to discard edits.
                _selectedProductCompanyId =
                    (_productCompany.SelectedItem as LicensedCompany)?.CompanyId;
            }
            finally { _loadingCompanies = false; }
            // This runs after the loading flag is cleared and reselects the previously edited
            // product when it still belongs to the selected company.
            ReloadCompanyProducts(selectedProductId);
        }

        private async System.Threading.Tasks.Task SelectProductCompany()
        {
            if (_loadingCompanies) return;
            if (!await AllowDiscard())
            {
                _loadingCompanies = true;
                // The rollback matches by CompanyId rather than by reference because ItemsSource
                // may have been replaced with new objects.
                _productCompany.SelectedItem = _productCompany.Items.Cast<LicensedCompany>()
                    .FirstOrDefault(company => company.CompanyId == _selectedProductCompanyId);
                _loadingCompanies = false;
                return;
            }
            _selectedProductCompanyId =
                (_productCompany.SelectedItem as LicensedCompany)?.CompanyId;
            ReloadCompanyProducts();
        }

        private void ReloadCompanyProducts(long productId = 0)
        {
            // `_loading` is held while the product list and the loaded product change. The finally
            // block clears it even on failure.
            _loading = true;
            try
            {
                var company = _productCompany.SelectedItem as LicensedCompany;
                var products = _workspace.Companies.Products(company?.CompanyId, true);
                _products.ItemsSource = products;
                // When no product has the given id, selection falls back to the first product. On
                // an empty list, LoadProduct receives null.
                _products.SelectedItem = products.FirstOrDefault(p => p.Id == productId) ?? products.FirstOrDefault();
                LoadProduct(_products.SelectedItem as Product);
                // The help text checks are ordered: no company first, then an inactive or released
                // company, then no products, then the normal ownership line.
                _productCompanyHelp.Text = company == null
                    ? "Choose a company. Add or rename companies under Companies."
                    : !company.Active || company.SlotReleased
                        ? company.LicenseStatus + " company · Existing products remain visible; new products and label jobs are blocked."
                    : products.Count == 0
                        ? "No products for this company yet. Enter a product name, commodity and brand, then save."
                        : "Products and packs below belong to " + company.CompanyName + ".";
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// Serializing the fields as a JSON array turns all of them into one comparable string. Any
        /// changed field, including the active checkbox, changes the key.
        /// </summary>
        private string ProductKey() => System.Text.Json.JsonSerializer.Serialize(new object[] {
            _name.Text, _commodity.Text, _variety.Text, _brand.Text, _productActive.IsChecked
        });

        /// <summary>
        /// The pack key covers the text fields, the identifier index, the template id and the QR
        /// selection, so a change to any of them marks the pack dirty.
        /// </summary>
        private string PackKey() => System.Text.Json.JsonSerializer.Serialize(new object[] {
            _packName.Text, _gtin.Text, _country.Text, _state.Text, _plu.Text, _upc.Text,
            _organic.Text, _packActive.IsChecked, _identifier.SelectedIndex,
            (_preferredTemplate.SelectedItem as LabelTemplate)?.TemplateId,
            _packGrade.Text, _packLocation.Text, _packCustomer.Text, _packReference.Text,
            _packQrType.SelectedItem, _packQrPayload.Text
        });

        /// <summary>
        /// As with CompanyDirty, a null baseline means nothing is loaded, so the editor is not
        /// dirty.
        /// </summary>
        private bool ProductDirty => _productBaseline != null && _productBaseline != ProductKey();
        private bool PackDirty => _packBaseline != null && _packBaseline != PackKey();

        private async System.Threading.Tasks.Task ReviewBackup(string path)
        {
            // The previous review is cleared first, so a failed inspection leaves no backup that
            // ScheduleRestore could act on.
            _reviewedBackup = null;
            try
            {
                // Inspect runs on the thread pool inside BackupWork, and its result is stored from
                // that lambda.
                await BackupWork(async () => _reviewedBackup = await System.Threading.Tasks.Task.Run(() => _workspace.Backups.Inspect(path)));
                // The size is shown in KB with no decimals. For example, 2,560,000 bytes becomes
                // 2,500 KB. The SHA-256 line appears only outside customer workspaces.
                _backupDetails.Text = System.IO.Path.GetFileName(path) + "\n" + _reviewedBackup.Summary +
                    "\nSaved: " + _reviewedBackup.ModifiedUtc.ToLocalTime().ToString("g") + " · " +
                    (_reviewedBackup.Bytes / 1024.0).ToString("N0") + " KB\nBackup verified for this installation." +
                    (_workspace.IsCustomer ? "" : "\nSHA-256: " + _reviewedBackup.Sha256);
                UpdateBackupButtons();
                SetStatus("Backup reviewed. The current database has not changed.");
            }
            catch (Exception ex)
            {
                _workspace.Diagnostics.Error("Application", "MainWindow.Backups", ex);
                _backupDetails.Text = "Backup cannot be used: " + ex.Message;
                SetStatus(_backupDetails.Text, true);
                UpdateBackupButtons();
            }
        }

        private async System.Threading.Tasks.Task ChooseBackup()
        {
            try
            {
                RequireBackupReady();
                var picked = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = "Choose a PELDELIN backup",
                    AllowMultiple = false,
                    FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("PELDELIN backup") { Patterns = new[] { "*.db" } } }
                });
                // A cancelled picker returns an empty list and does nothing.
                if (picked.Count == 0) return;
                var path = picked[0].TryGetLocalPath();
                // TryGetLocalPath returns null for items without a local file path. Such picks are
                // refused before inspection.
                if (path == null) throw new InvalidOperationException("Download the backup to this Mac before selecting it.");
                await ReviewBackup(path);
            }
            catch (Exception ex) { _workspace.Diagnostics.Error("Application", "MainWindow.Backups", ex); SetStatus(ex.Message, true); }
        }

        private async System.Threading.Tasks.Task ScheduleRestore()
        {
            try
            {
                // Both the backup readiness check and the restore authority check run before
                // anything is staged. Without a reviewed backup, nothing happens.
                RequireBackupReady();
                _workspace.RequireRestoreAuthority();
                // The reviewed backup is copied to a local variable so that the staged snapshot is
                // the one shown in the confirmation message.
                var backup = _reviewedBackup;
                if (backup == null) return;
                var message = "Restore " + System.IO.Path.GetFileName(backup.Path) + "?\n" + backup.Summary +
                    "\n\nProducts, packs, printer profiles, settings and History will return to this snapshot. Current company controls and licensing are kept. An automatic safety backup preserves today's data. The app will close; reopen it to apply the restore.";
                if (!await ConfirmOwnerAction("Confirm database restore", message, "Schedule and close")) return;
                // Staging runs off the UI thread. Any failure skips the close and reports the
                // message with "Restore not scheduled: ".
                await BackupWork(() => System.Threading.Tasks.Task.Run(() => _workspace.Backups.Stage(backup, true)));
                // `_allowClose` is set immediately before Close, and only after staging succeeded.
                // Per the message, the restore applies when the app is reopened.
                _allowClose = true;
                Close();
            }
            catch (Exception ex) { _workspace.Diagnostics.Error("Application", "MainWindow.Backups", ex); SetStatus("Restore not scheduled: " + ex.Message, true); }
        }
    }
}
