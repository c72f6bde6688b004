using System.Net.Http;

namespace Ixletec.Core
{
    /// Where polishing runs. `Passthrough` exists so the pipeline can be told to
    /// do nothing without the caller having to know that.
    public enum PolishBackendKind
    {
        Endpoint = 0x00,
        Passthrough = 0x01,
    }
}
