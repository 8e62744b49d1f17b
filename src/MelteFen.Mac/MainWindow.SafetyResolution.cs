/*
 * Builds a modal dialog for recording what physically happened to print jobs whose result needs
 * confirmation. Its local functions share the dialog's controls and requestId. Reload fills the
 * job list, and Show renders the selected record and resets the answer form. The three button
 * handlers record an outcome, query the queue, or run one gated retry of the remaining labels.
 * While a retry runs, the shared _printerBusy flag keeps the dialog from closing.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MelteFen.Domain;
namespace MelteFen.Mac;
public sealed partial class MainWindow {
async Task OpenSafety(Window? owner=null,long? recordId=null){var dialog=new Window{Title="Safe Print Resolution",Width=980,Height=760,WindowStartupLocation=WindowStartupLocation.CenterOwner};
 // Closing is cancelled while _printerBusy is set, so the dialog stays open until an authorized
 // retry finishes.
 dialog.Closing+=(_,e)=>{if(_printerBusy)e.Cancel=true;};
 var jobs=new ComboBox{Height=48,Width=720,MaxDropDownHeight=320};
 var confirm=new CheckBox{Content="I verified the printer and Mac queue manually. This action only records my findings."};
 var reason=new TextBox{Watermark="Required audit note",Height=86,TextWrapping=Avalonia.Media.TextWrapping.Wrap,AcceptsReturn=true};
 var count=new NumericUpDown{Minimum=1,Maximum=MacCupsBackend.MaximumQuantity,Width=150,Height=48};
 var outcome=new ComboBox{Width=360,Height=48};outcome.ItemsSource=new[]{"Outcome Still Unknown","Confirmed Not Printed","Confirmed Partially Printed","Confirmed Printed"};
 var details=new TextBlock{TextWrapping=Avalonia.Media.TextWrapping.Wrap};
 var message=new TextBlock{TextWrapping=Avalonia.Media.TextWrapping.Wrap};
 var save=Button("Record Outcome",true);var retry=Button("Authorized Retry…");var queue=Button("Check Selected Queue Job");
 var countField=new StackPanel{Spacing=4,IsVisible=false,Children={new TextBlock{Text="Verified printed labels"},count}};
 // Show sets this to a new GUID each time it runs, and ResolveClick passes it to ResolveOutcome.
 string? requestId=null;
 // A descending sort on a bool puts true first, so unresolved records lead the list. The selection
 // stays on the given key when it is still present and otherwise moves to the first row.
 void Reload(string? selected=null){var rows=_workspace.Printing.Safety.List().OrderByDescending(r=>MacPrintSafety.Unresolved(r.Status)).ToArray();
  jobs.ItemsSource=rows;jobs.SelectedItem=rows.FirstOrDefault(x=>x.JobKey==selected)??rows.FirstOrDefault();}
 // Every change of selected job clears the checkbox, note, count and outcome, so an answer given
 // for one record cannot carry over to another.
 void Show(){requestId=Guid.NewGuid().ToString("D");confirm.IsChecked=false;reason.Text="";count.Value=1;outcome.SelectedItem="Outcome Still Unknown";
  if(jobs.SelectedItem is not PrintSafetyRecord s){details.Text="No physical print records are available.";save.IsEnabled=false;retry.IsEnabled=false;return;}
  // The queue receipt and message come from deserializing SubmissionJson. The event log follows,
  // one line per status change.
  var j=s.Job;details.Text=$"{HistoryJobLabel(j)} · Permanent record #{s.OriginalJobId} · {j.TimestampUtc.ToLocalTime():g}\n{j.ProductName} · GTIN {j.Gtin} · Lot {j.LotNumber}\nPrinter: {j.PrinterName} · Requested labels: {j.Quantity}\nCurrent outcome: {s.Status}\nVerified printed count: {s.VerifiedPrintedQuantity?.ToString()??"Not recorded"}\nQueue receipt: {System.Text.Json.JsonSerializer.Deserialize<MacPrintEvidence>(s.SubmissionJson)?.CupsRequestId??"Not recorded"}\n{System.Text.Json.JsonSerializer.Deserialize<MacPrintEvidence>(s.SubmissionJson)?.Message}\n\n"+string.Join("\n",_workspace.Printing.Safety.Events(s.JobKey).Select(e=>$"{e.TimestampUtc} · {e.PreviousStatus} → {e.NewStatus} · {e.Operator}: {e.Reason}"));
  // Retry is offered only for retryable statuses and only if no retry has been used for this job
  // key.
  save.IsEnabled=MacPrintSafety.CanResolve(s.Status);retry.IsEnabled=MacPrintSafety.Retryable(s.Status)&&!_workspace.Printing.Safety.RetryUsed(s.JobKey);}
 // A partial outcome needs a whole count. For example, 2.5 truncates to 2, which differs from 2.5,
 // so it is rejected.
 void ResolveClick(object? _,Avalonia.Interactivity.RoutedEventArgs __){try{if(jobs.SelectedItem is not PrintSafetyRecord s)return;var selected=outcome.SelectedItem as string;if(selected=="Confirmed Partially Printed"&&(count.Value is null||decimal.Truncate(count.Value.Value)!=count.Value.Value))throw new InvalidOperationException("Enter a whole number of labels you physically verified.");
  // The count is sent only for a partial outcome; every other outcome passes null.
  _workspace.Printing.ResolveOutcome(s.JobKey,selected!,reason.Text,confirm.IsChecked==true,requestId!,selected=="Confirmed Partially Printed"?(int?)count.Value:null);message.Text=(outcome.SelectedItem as string)=="Outcome Still Unknown"?"Unknown outcome recorded. Duplicate printing and restore remain blocked.":"Outcome recorded. No labels were sent. Any new attempt requires separate confirmation.";Reload(s.JobKey);RefreshHistory();
 }catch(Exception ex){_workspace.Diagnostics.Error("Printing","Resolve outcome",ex);message.Text=ex.Message;}}
 // The queue check runs off the UI thread, and the button stays disabled until it returns.
 async void QueueClick(object? _,Avalonia.Interactivity.RoutedEventArgs __){if(jobs.SelectedItem is not PrintSafetyRecord s)return;try{queue.IsEnabled=false;message.Text=await Task.Run(()=>_workspace.Printing.CheckSafetyQueue(s.JobKey));}catch(Exception ex){_workspace.Diagnostics.Error("Printing","Queue check",ex,s.OriginalJobId);message.Text=ex.Message;}finally{queue.IsEnabled=true;}}
 async void RetryClick(object? _,Avalonia.Interactivity.RoutedEventArgs __){if(jobs.SelectedItem is not PrintSafetyRecord row)return;var gate=new Window{Title="Confirm one new print attempt",Width=620,Height=340,WindowStartupLocation=WindowStartupLocation.CenterOwner};
  // The printed figure is Quantity minus RemainingQuantity. For example, 10 requested with 4
  // remaining reads "6 of 10".
  var panel=new StackPanel{Spacing=18,Margin=new Avalonia.Thickness(24)};panel.Children.Add(Text($"This sends ONLY {row.RemainingQuantity} remaining label(s) using the saved output from permanent record #{row.OriginalJobId}. You recorded {row.Job.Quantity-row.RemainingQuantity} of {row.Job.Quantity} labels as printed. Verify that count and that the original queue job and printer buffer cannot produce more. Clear the original job in macOS and follow the printer instructions before continuing. A new attempt can itself have an uncertain result.",16,"#334E40"));
  var agreed=new CheckBox{Content="I verified the printed count and the old job and printer cannot produce more labels."};panel.Children.Add(agreed);
  // The send button stays disabled until the acknowledgement box is ticked.
  var yes=Button("Print this one authorized attempt",true);yes.IsEnabled=false;agreed.IsCheckedChanged+=(_,__)=>yes.IsEnabled=agreed.IsChecked==true;
  yes.Click+=(_,__)=>gate.Close(true);panel.Children.Add(yes);gate.Content=new ScrollViewer{Content=panel};
  // Closing the gate any way other than the button returns false, and then nothing is sent. The
  // finally block runs Show to reset the form and recompute the button states.
  if(!(await gate.ShowDialog<bool>(dialog))) return;try{retry.IsEnabled=false;_printerBusy=true;var result=await Task.Run(()=>_workspace.Printing.RetryRemaining(row.JobKey,true));message.Text=result.Message;Reload(row.JobKey);RefreshHistory();}catch(Exception ex){_workspace.Diagnostics.Error("Printing","Authorized retry",ex,row.OriginalJobId);message.Text=ex.Message;}finally{_printerBusy=false;Show();}}
 jobs.Padding=new Thickness(18,15,18,15);jobs.FontSize=13;save.Height=48;save.MinWidth=220;save.Padding=new Thickness(18,12,18,12);retry.Height=48;retry.MinWidth=190;retry.Padding=new Thickness(18,12,18,12);queue.Height=48;queue.MinWidth=230;queue.Padding=new Thickness(18,12,18,12);
 // Changing the outcome or the count clears the confirmation, so the user must confirm the final
 // values again. The count field appears only for a partial outcome.
 jobs.SelectionChanged+=(_,__)=>Show();outcome.SelectionChanged+=(_,__)=>{confirm.IsChecked=false;countField.IsVisible=outcome.SelectedItem as string=="Confirmed Partially Printed";};count.ValueChanged+=(_,__)=>confirm.IsChecked=false;save.Click+=ResolveClick;queue.Click+=QueueClick;retry.Click+=RetryClick;
 // A given recordId is turned into its safety key so that record is preselected; otherwise the
 // first row is.
 Reload(recordId is {} id&&_workspace.Repository.GetPrintJob(id) is {} record?MacPrintSafety.Key(record):null);Show();var empty="";
 var actions=new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Right,Spacing=8,Children={queue,retry,save}};
 var actionPanel=new Border{Background=Brush("#F4F8F2"),BorderBrush=Brush("#C9D9C5"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Padding=new Thickness(14,12,14,12),Child=actions};
 dialog.Content=new ScrollViewer{Content=new StackPanel{Spacing=12,Margin=new Avalonia.Thickness(24),Children={Panel("Outcome Needs Confirmation",jobs,empty),Panel("Selected Print",new ScrollViewer{Content=details},empty),Panel("Answer Required",confirm,countField,outcome,reason),actionPanel,message}}};
 await dialog.ShowDialog(owner??this);}
 /// <summary>
 /// Rows that are not Controls are rendered as small text, so an empty string adds a blank line.
 /// </summary>
 static Border Panel(string title,params object[] rows){var panel=new StackPanel{Spacing=8};panel.Children.Add(Text(title,18,"#173D2C",FontWeight.SemiBold));foreach(var row in rows)panel.Children.Add(row as Control??Text(row.ToString()!,13,"#53665C"));return Card(panel);}
}
