using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// MemoryPack serialization entry points for protocol messages.
/// Messages are serialized through <see cref="IMessage"/>, and decoding yields the concrete message type.
/// </summary>
public static class Codec
{
    /// <summary>Upper bound on the size of a single message.</summary>
    public const int MaxMessageSize = 64 * 1024;

    /// <summary>Serializes a message to its wire form.</summary>
    public static byte[] Encode(IMessage message)
    {
        // Copied into an IMessage local so the serializer writes the union tag that TryDecode
        // needs.
        IMessage value = message;
        return MemoryPackSerializer.Serialize(ref value);
    }

    /// <summary>
    /// Deserializes a complete wire message back into the concrete type it was encoded as.
    /// Returns null for empty, oversized or malformed input — never throws.
    /// </summary>
    public static IMessage? TryDecode(ReadOnlySpan<byte> data)
    {
        // Checked before parsing so oversized input is rejected without any deserialization work.
        if (data.Length == 0 || data.Length > MaxMessageSize)
            return null;

        try
        {
            // Deserializing as the interface reads the union tag, so the concrete record comes
            // back rather than an IMessage shell.
            return MemoryPackSerializer.Deserialize<IMessage>(data);
        }
        catch (Exception)
        {
            // Any decode failure becomes null, so callers need no exception handling.
            return null;
        }
    }
}
