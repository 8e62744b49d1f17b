using MelteFen.Domain;

namespace MelteFen.Application;

public enum PrinterQueueCompatibility
{
    LikelyCompatible,
    RawPassthrough,
    Unverified,
    UnsupportedRawZpl,
    Unsupported
}
