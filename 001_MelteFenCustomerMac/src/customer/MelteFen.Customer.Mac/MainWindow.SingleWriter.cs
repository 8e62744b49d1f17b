using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
namespace MelteFen.Mac;
public sealed partial class MainWindow {
 private async Task RefreshTrackedPrintAsync(){if(reading||closed||_printerBusy||_outputBusy||_backupBusy)return;long id=fixedId??_latestQueueJob;if(id==0)return;reading=true;_queueReads++;refresh.IsEnabled=false;try{var p=await Task.Run(()=>_workspace.Printing.TrackJob(id));if(closed||id!=(fixedId??_latestQueueJob))return;remaining.IsVisible=true;summary.Text=$"{HistoryJobLabel(id)} · {p.Quantity:N0} tags requested\n{p.Printer} · {p.Receipt??"No queue receipt"}\n{p.Queue.State}";detail.Text=p.Queue.Detail+"\nPhysical outcome: "+p.Outcome;polling=p.Queue.CanCancel;lastError=null;}catch(Exception ex){if(!closed){summary.Text=HistoryJobLabel(id)+" · Queue status unavailable";detail.Text=ex.Message;remaining.IsVisible=true;if(lastError!=ex.Message){_workspace.Diagnostics.Error("Printing","Track queue job",ex,id);lastError=ex.Message;}}}finally{_queueReads--;reading=false;if(!closed)refresh.IsEnabled=true;}}
}
