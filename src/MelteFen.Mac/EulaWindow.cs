/*
 * Shows a license agreement window that enables its accept button only after the full text has
 * been opened and closed through the return button, both confirmation boxes are ticked and the
 * agreement document validates. The nested Update function recomputes that rule whenever any of
 * these inputs changes. On accept, the window records the acceptance through the acceptance
 * service with the assembly version, then passes itself to the continuation callback.
 * EulaReaderWindow validates the document, shows its text in a modal dialog and reports whether
 * the reader left through its return button.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using MelteFen.Application;

namespace MelteFen.Mac;

public sealed class EulaWindow : Window
{
    /// <summary>
    /// The readText delegate is handed on to the reader window unchanged, and publicDemo switches
    /// only the wording of the intro text and the authority checkbox.
    /// </summary>
    public EulaWindow(
        MacEulaAcceptanceService acceptance,
        IEulaDocumentService document,
        string customerName,
        Action<Window> continueToApp,
        Func<string>? readText = null,
        bool publicDemo = false)
    {
        Title = "PELDELIN Tag Print · License agreement";
        Width = 800;
        Height = 680;
        MinWidth = 700;
        MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.Parse("#F3F6F3"));
        FontFamily = new FontFamily("Inter");
        FontSize = 15;

        var panel = new StackPanel { Spacing = 20, Margin = new Thickness(32) };

        panel.Children.Add(Text("NORTHWIND ORCHARD CO.", 14, FontWeight.SemiBold));
        panel.Children.Add(Text("End User License Agreement", 28, FontWeight.Bold));
        panel.Children.Add(Text(
            $"PELDELIN Tag Print · EULA 1.3.0\n" +
            $"Effective September 19, 2026\n" +
            $"Customer: {customerName}",
            15));
        panel.Children.Add(Text(
            publicDemo
                ? "Before using the sample demo, review and accept the agreement. The full agreement and original PDF are included and work offline."
                : "Before using this copy, an authorized representative of the licensed company must review and accept the agreement. Read the full agreement below. The original seven-page PDF is also included with your download. Both work offline.",
            15));

        var read = new Button { Content = "Read full agreement", Padding = new Thickness(16, 10) };
        panel.Children.Add(read);

        var authority = new CheckBox
        {
            Content = Text(publicDemo
                ? "I am authorized to accept this agreement for my use of the demo."
                : "I am authorized to accept this agreement on behalf of the licensed company.", 15)
        };
        var agreement = new CheckBox
        {
            Content = Text("I have reviewed and agree to the PELDELIN Tag Print End User License Agreement.", 15)
        };
        panel.Children.Add(authority);
        panel.Children.Add(agreement);

        // Starts empty and later shows the validation failure, reader errors or acceptance errors,
        // so the user can see why the accept button stays disabled.
        var status = Text("");
        panel.Children.Add(status);

        var accept = new Button { Content = "I Agree — Open PELDELIN Tag Print", Padding = new Thickness(16, 10), IsEnabled = false };
        var decline = new Button { Content = publicDemo ? "Decline and quit" : "Decline and quit", Padding = new Thickness(16, 10) };
        var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 16 };
        buttons.Children.Add(accept);
        buttons.Children.Add(decline);
        panel.Children.Add(buttons);
        panel.Children.Add(Text("Acceptance is saved on this Mac. You can reopen the agreement under About. A replacement Mac will ask again.", 12));

        Content = new ScrollViewer { Content = panel };
        // These locals are captured by the handlers below and together with the checkboxes make up
        // the whole state that Update reads.
        var opened = false;
        var busy = false;

        void Update()
        {
            // Validate runs again on every call, so a document that stops validating disables the
            // button even after both boxes are ticked.
            accept.IsEnabled = !busy && opened && authority.IsChecked == true && agreement.IsChecked == true && document.Validate().Valid;
        }

        read.Click += async (_, _) =>
        {
            try
            {
                // This is true only if the reader was left with its return button, so closing the
                // dialog another way leaves opened false and clears the status line.
                opened = await EulaReaderWindow.Read(this, document, readText);
                status.Text = opened ? "After reviewing the agreement, confirm your choice below." : "";
            }
            catch (Exception error)
            {
                // A validation or read failure cancels any earlier successful reading, so the user
                // must open the agreement again.
                opened = false;
                status.Text = error.Message;
            }
            Update();
        };
        authority.IsCheckedChanged += (_, _) => Update();
        agreement.IsCheckedChanged += (_, _) => Update();
        decline.Click += (_, _) => Close();
        accept.Click += (_, _) =>
        {
            // Guards against a click that arrives after the button state has changed.
            if (!accept.IsEnabled) return;
            // The busy flag disables the button while acceptance is saved and the app continues,
            // which blocks a second submission.
            busy = true;
            Update();
            try
            {
                // When the assembly has no version, the string "unknown" is recorded instead.
                acceptance.Accept(authority.IsChecked == true, agreement.IsChecked == true, typeof(EulaWindow).Assembly.GetName().Version?.ToString() ?? "unknown");
                continueToApp(this);
            }
            catch (Exception error)
            {
                status.Text = "The app could not continue: " + error.Message;
            }
            finally
            {
                // This runs on success and on failure, so the button is enabled again whenever the
                // other conditions still hold.
                busy = false;
                Update();
            }
        };
        // The button starts disabled and Update has not run yet, so this check only reports an
        // invalid document up front.
        var validation = document.Validate();
        if (!validation.Valid) status.Text = validation.Message;
    }

    /// <summary>
    /// Builds the wrapping text blocks used throughout the window, with normal weight unless a
    /// weight is given.
    /// </summary>
    private static TextBlock Text(string text, double size = 15, FontWeight? weight = null) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight ?? FontWeight.Normal,
        TextWrapping = TextWrapping.Wrap
    };
}

public static class EulaReaderWindow
{
    /// <summary>Validates the agreement document and shows its full text in a modal window.</summary>
    public static async Task<bool> Read(Window parent, IEulaDocumentService document, Func<string>? readText = null)
    {
        var validation = document.Validate();
        // Throwing here lets the caller catch the failure and show its message instead of opening
        // the dialog.
        if (!validation.Valid) throw new InvalidOperationException(validation.Message);
        // Without an injected reader, the default document text is used.
        var content = (readText ?? MacEulaDocumentService.ReadText)();

        var window = new Window
        {
            Title = "PELDELIN Tag Print · Full license agreement",
            Width = 880, Height = 780,
            MinWidth = 650, MinHeight = 500,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        // The header and button rows take their natural height, and the middle row holds the
        // scrolling text and fills the remaining space.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Thickness(24) };
        grid.Children.Add(new TextBlock
        {
            Text = "PELDELIN Tag Print — EULA 1.3.0",
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 16)
        });

        var scroller = new ScrollViewer();
        scroller.Content = new TextBlock
        {
            Text = content,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 16,
            LineHeight = 24,
            Margin = new Thickness(0, 0, 18, 0)
        };
        Grid.SetRow(scroller, 1);
        grid.Children.Add(scroller);

        var close = new Button { Content = "Return to app", Padding = new Thickness(18, 10), Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        // Closing with true is the only way this dialog returns true to Read's caller.
        close.Click += (_, _) => window.Close(true);
        Grid.SetRow(close, 2);
        grid.Children.Add(close);

        window.Content = grid;
        return await window.ShowDialog<bool>(parent);
    }
}
