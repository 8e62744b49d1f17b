using MelteFen.Application;
using MelteFen.Domain;

namespace MelteFen.Infrastructure;


/// <summary>
/// Allows a supplied customer license to validate for owner/company awareness, while these builds never produce production labels.
/// </summary>
public sealed class MacDevelopmentLicenseGate : ILicenseGate
{
    private readonly ILicenseGate? _license;
    public MacDevelopmentLicenseGate(ILicenseGate? license=null){_license=license;}
    public LicenseEvaluation Evaluate(DateTime utcNow)
    {
        // A default evaluation is used when no inner gate is given. Whatever the inner license
        // says, printing is then forced off and the message replaced.
        var inner=_license?.Evaluate(utcNow)??new LicenseEvaluation();
        inner.PrintingAllowed=false;
        inner.Message="This Mac development build permits only marked output. Production PDF acceptance and distribution setup remain pending.";
        return inner;
    }
}
