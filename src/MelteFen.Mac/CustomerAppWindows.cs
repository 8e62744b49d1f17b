/*
 * Builds the customer app's first window, choosing among EULA acceptance, the main workspace and a
 * recovery screen. The license mode and issuer decide which acceptance record applies. Each window
 * hands control to the next through a callback that calls Switch. Failed startup falls back to the
 * recovery window, and leaving recovery or accepting the EULA runs Create again with the same
 * arguments.
 */
using System;
using Avalonia.Controls;
using MelteFen.Application;
using MelteFen.Licensing;
namespace MelteFen.Mac;
/// <summary>
/// Offline mode takes the authority and company from the bundled license. Online mode joins issuer
/// and service URL with "|".
/// </summary>
public static class CustomerAppWindows{public static Window Create(string directory,ClientConfiguration config,Func<CustomerLicenseClient>? factory=null,bool recovery=false,bool productionOutput=false,string? customerCatalogPath=null){var document=new MacEulaDocumentService(AppContext.BaseDirectory);var license=config.Mode=="Offline"?OfflineLicenses.Verify(config.BundledLicense,config):null;var authority=config.Mode=="Offline"?OfflineLicenses.Authority(config):config.Issuer+"|"+config.ServiceUrl;var company=license?.CustomerName ?? "Company assigned during activation";var accepted=new MacEulaAcceptanceService(directory,authority,company,document);
    // Accepting re-runs Create, so acceptance is checked again before startup continues.
    if(!accepted.Accepted)return new EulaWindow(accepted,document,company,previous=>Switch(previous,Create(directory,config,factory,recovery,productionOutput,customerCatalogPath)));
    // The store allows interaction only while the client is built. The finally block resets it
    // even if construction throws.
    factory??=()=>{var store=new MacCustomerLicenseStore(directory){AllowInteraction=true};try{return new CustomerLicenseClient(config,store);}finally{store.AllowInteraction=false;}};
    if(recovery)return Recovery(directory,config,factory,productionOutput:productionOutput,customerCatalogPath:customerCatalogPath);CustomerLicenseClient? client=null;DevelopmentWorkspace? workspace=null;
    // If this throws, the catch disposes the workspace, or only the client when no workspace
    // exists. It then returns recovery with the error message.
    try{string version=typeof(CustomerAppWindows).Assembly.GetName().Version!.ToString(3);client=factory();workspace=new(directory,null,null,null,client,productionOutput,customerCatalogPath,null,version,false);
        return new MainWindow(workspace){OpenCustomerRecovery=previous=>Switch(previous,Recovery(directory,config,factory,productionOutput:productionOutput,customerCatalogPath:customerCatalogPath))};
    }catch(Exception startupError){MacDiagnosticLog.Current?.Error("Recovery","Customer recovery",startupError);workspace?.Dispose();if(workspace is null)client?.Dispose();return Recovery(directory,config,factory,startupError.Message,productionOutput,customerCatalogPath);}}
    /// <summary>
    /// Leaving recovery calls Create without the recovery flag, so normal startup is attempted
    /// again.
    /// </summary>
    private static CustomerRecoveryWindow Recovery(string directory,ClientConfiguration config,Func<CustomerLicenseClient> factory,string? reason=null,bool productionOutput=false,string? customerCatalogPath=null)=>new(directory,factory,previous=>Switch(previous,Create(directory,config,factory,productionOutput:productionOutput,customerCatalogPath:customerCatalogPath)),reason);
    /// <summary>
    /// The lifetime's main window is replaced before the previous one closes, so closing it doesn't
    /// count as closing the main window.
    /// </summary>
    private static void Switch(Window previous,Window next){if(global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)lifetime.MainWindow=next;next.Show();previous.Close();}}
