#if NETFRAMEWORK
// The few newer .NET calls Core makes that net48 (and Polyfill) lack, under the names the callers use.
using System.Net;

namespace System.IO.Pipes
{
    /// <summary>net48 builds a pipe with an ACL through its constructor.</summary>
    internal static class NamedPipeServerStreamAcl
    {
        public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
            PipeSecurity pipeSecurity, HandleInheritability inheritability, PipeAccessRights additionalAccessRights) =>
            new(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize,
                pipeSecurity, inheritability, additionalAccessRights);
    }
}

namespace PrinterPier.Core
{
    internal static class DnsPolyfill
    {
        extension(Dns)
        {
            /// <summary>net48's lookup cannot be cancelled; the token is checked before it starts.</summary>
            public static Task<IPAddress[]> GetHostAddressesAsync(string host, CancellationToken ct)
            {
                ct.ThrowIfCancellationRequested();
                return Dns.GetHostAddressesAsync(host);
            }
        }
    }
}
#endif
