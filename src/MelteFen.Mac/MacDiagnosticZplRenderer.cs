/*
 * Builds the Mac alignment test label by rewriting the field data of one barcode command in the
 * shared diagnostic renderer's output.
 */
using MelteFen.Domain;
using MelteFen.Printing;

namespace MelteFen.Mac;

public static class MacDiagnosticZplRenderer
{
    public static string RenderAlignment()
    {
        var zpl = new DiagnosticZplRenderer().Render(DiagnosticLabelKind.AlignmentTest);
        const string code = "^BCN,58,N,N,N,A^FD>:ZD621^FS";
        // If the shared output no longer contains this exact command, it throws rather than
        // returning the label unadapted.
        if (!zpl.Contains(code, StringComparison.Ordinal))
            throw new InvalidOperationException(
                "The alignment barcode has changed; verify its Mac adaptation " +
                "before printing.");
        return zpl.Replace(code, "^BCN,58,N,N,N,A^FDZD621^FS", StringComparison.Ordinal);
    }
}
