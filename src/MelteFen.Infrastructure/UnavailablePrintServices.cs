using MelteFen.Application;

namespace MelteFen.Infrastructure;

/// <summary>No fake production submission; Mac printer delivery is not enabled in this development build.</summary>
public sealed class UnavailableGraphicalPrintService:IGraphicalPrintService
{public MelteFen.Domain.PrintSubmissionResult PrintPdf(string queue,string name,byte[] pdf,int quantity,bool dialog)=>throw new NotSupportedException("Mac printer delivery is not enabled in this development build.");}

/// <summary>
/// Both services throw on every call, so callers never receive a PrintSubmissionResult from them.
/// </summary>
public sealed class UnavailableRawPrintService:IPrintService
{public MelteFen.Domain.PrintSubmissionResult PrintRaw(string queue,string name,string zpl)=>throw new NotSupportedException("Mac printer delivery is not enabled in this development build.");}
