using System.Globalization;
using System.Text;

namespace VelteDor.Foundry.Core.Trust;

/// <summary>
/// The DSSE v1 pre-authentication encoding, the bytes that a DSSE signature covers. Signing these
/// bytes rather than the payload alone binds the payload type into the signature, and a verifier
/// rebuilds them from the envelope's decoded payloadType and payload.
/// </summary>
public static class DssePreAuthenticationEncoding
{
    /// <summary>
    /// Returns "DSSEv1" SP LEN(type) SP type SP LEN(payload) SP payload, where each LEN is the
    /// byte count in ASCII decimal and the type is encoded as UTF-8.
    /// </summary>
    public static byte[] Create(string payloadType, ReadOnlySpan<byte> payload)
    {
        ArgumentNullException.ThrowIfNull(payloadType);
        var type = Encoding.UTF8.GetBytes(payloadType);
        var typeHeader = Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture, $"DSSEv1 {type.Length} "));
        var payloadHeader = Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture, $" {payload.Length} "));
        return [.. typeHeader, .. type, .. payloadHeader, .. payload];
    }
}
