/*
 * Finds the Mac print queues on a background thread and lists the supported ones in the queue
 * picker. The _printerBusy flag blocks overlapping refreshes and disables the print buttons until
 * the refresh ends.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using MelteFen.Domain;
namespace MelteFen.Mac;
public sealed partial class MainWindow {
/// <summary>
/// The saved printer name is matched without regard to case. Only a new printer (id 0) falls back
/// to the first supported queue; an existing printer with no match is left unselected.
/// </summary>
private async Task RefreshPrintersAsync(){if(_printerBusy)return;_printerBusy=true;_printerInfo.Text="Checking Mac printers…";UpdatePrintButtons();try{var prior=(_printerQueue.SelectedItem as MacPrinterQueue)?.Name;var q=await Task.Run(()=>_workspace.Printing.Discover());_discoveredQueues=q;_printerQueue.ItemsSource=q.Where(x=>x.Supported).ToList();var saved=_workspace.Repository.GetPrinter(_editingPrinterId)?.WindowsPrinterName;_printerQueue.SelectedItem=q.FirstOrDefault(x=>x.Name.Equals(saved,StringComparison.OrdinalIgnoreCase))??(_editingPrinterId==0?q.FirstOrDefault(x=>x.Supported):null);
 ShowSelectedQueue();if(!q.Any(x=>x.Supported))_printerInfo.Text="No supported USB Zebra ZD621 queue found. Add the printer in macOS Printers & Scanners, then Refresh.";}catch(Exception ex){_workspace.Diagnostics.Error("Application","MainWindow.Printers",ex);_printerInfo.Text=ex.Message;SetStatus(ex.Message,true);}finally{_printerBusy=false;UpdatePrintButtons();}}
}
