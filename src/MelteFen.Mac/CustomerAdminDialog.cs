/*
 * Asks for the provider's admin passcode in a modal dialog before license administration. It
 * returns true once unlocking succeeds and false when the user cancels or closes the dialog.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelteFen.Licensing;

namespace MelteFen.Mac;

internal static class CustomerAdminDialog
{
    public static async Task<bool> Authorize(Window owner, CustomerLicenseClient client)
    {
        // No dialog is shown when no passcode is set or the client is already unlocked.
        if (!client.HasAdminPasscode || client.AdminUnlocked) return true;
        var password = new TextBox { PasswordChar = '●', MaxLength = 256, Watermark = "Admin passcode", HorizontalAlignment = HorizontalAlignment.Left };
        var message = new TextBlock { Text = "Enter the admin passcode assigned by your provider. This unlocks license imports for five minutes. Products and printers do not need this passcode.", TextWrapping = TextWrapping.Wrap };
        var unlock = new Button { Content = "Unlock license administration" };
        var cancel = new Button { Content = "Cancel" };
        var panel = new StackPanel { Margin = new(24), Spacing = 18 };
        panel.Children.Add(message); panel.Children.Add(password); panel.Children.Add(unlock); panel.Children.Add(cancel);
        var dialog = new Window { Title = "License administration", Width = 500, Height = 300, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
        bool busy = false;
        unlock.Click += async (_, _) =>
        {
            busy = true; unlock.IsEnabled = password.IsEnabled = false;
            var entered = password.Text ?? "";
            password.Text = "";
            // The check runs off the UI thread. busy is cleared before closing, or the Closing
            // handler would cancel the close. A failure keeps the dialog open and shows the error
            // text.
            try { await Task.Run(() => client.UnlockAdmin(entered)); busy = false; dialog.Close(true); }
            catch (Exception e) { message.Text = e.Message; }
            finally { entered = null; busy = false; unlock.IsEnabled = password.IsEnabled = true; }
        };
        cancel.Click += (_, _) => { if (!busy) dialog.Close(false); };
        // While an unlock is running, neither Cancel nor the window's own close can dismiss the
        // dialog.
        dialog.Closing += (_, e) => { if (busy) e.Cancel = true; };
        dialog.Opened += (_, _) => password.Focus();
        dialog.Closed += (_, _) => password.Text = "";
        return await dialog.ShowDialog<bool>(owner);
    }

}
