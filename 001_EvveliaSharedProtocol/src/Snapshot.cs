/*
 * Converts snapshot entity lists to and from the compact byte form carried by SnapshotPacked. Each
 * entity is written as a varint id and then nine bytes: x, y+20 and z as ushort hundredths, yaw as
 * a signed 16-bit share of a full turn, and the state byte. Pack and Unpack must keep this layout
 * identical, and Unpack throws FormatException on cut-off data or an overlong id.
 */
using System.Buffers.Binary;
using MemoryPack;

namespace Evvelia.Shared.Protocol;

// world 100 u/m, y offset -20 → height fits ushort.
[MemoryPackable]
public partial record SnapshotPacked(long Tick, uint AckSeq, byte[] Data) : IMessage
{
    public Snapshot Unpack() => new(Tick, AckSeq, SnapshotPacking.Unpack(Data));

    public static SnapshotPacked Pack(Snapshot s) => new(s.Tick, s.AckSeq, SnapshotPacking.Pack(s.Entities));
}

public static class SnapshotPacking
{
    public const float PositionScale = 100f;
    private const float RotationScale = 65536f / (2f * MathF.PI);
    /// <summary>
    /// A 64-bit id takes at most 10 varint bytes, and the fixed state part takes 9 bytes.
    /// </summary>
    public const int MaxStateBytes = 10 + 9;

    public static EntityState[] Unpack(ReadOnlySpan<byte> data)
    {
        // The smallest record is 10 bytes (a one-byte id plus 9), so this is an upper bound on the
        // entity count.
        var states = new List<EntityState>(data.Length / 10 + 1);
        int offset = 0;
        while (offset < data.Length)
        {
            ulong id = 0;
            int shift = 0;
            while (true)
            {
                // Any shift past 63 means the id has more than ten bytes.
                if (offset >= data.Length || shift > 63) throw new FormatException("Snapshot kimliği bozuk.");
                byte b = data[offset++];
                id |= (ulong)(b & 0x7F) << shift;
                if (b < 0x80) break;
                shift += 7;
            }

            if (offset + 9 > data.Length) throw new FormatException("Snapshot durumu kesik.");
            float x = BinaryPrimitives.ReadUInt16LittleEndian(data[offset..]) / PositionScale;
            float y = BinaryPrimitives.ReadUInt16LittleEndian(data[(offset + 2)..]) / PositionScale - 20f;
            float z = BinaryPrimitives.ReadUInt16LittleEndian(data[(offset + 4)..]) / PositionScale;
            // The ushort is read back as a short, so 16384 becomes π/2.
            float yaw = (short)BinaryPrimitives.ReadUInt16LittleEndian(data[(offset + 6)..]) / RotationScale;
            states.Add(new EntityState((long)id, new Vec3(x, y, z), yaw, (MoveState)data[offset + 8]));
            offset += 9;
        }
        return states.ToArray();
    }

    /// <summary>The inverse of <see cref="Unpack"/>: a varint id, then x, y+20, z, yaw and state.</summary>
    public static byte[] Pack(ReadOnlySpan<EntityState> states)
    {
        var buf = new byte[states.Length * MaxStateBytes];
        int offset = 0;
        foreach (var st in states)
        {
            ulong id = (ulong)st.EntityId;
            // The id is written seven bits at a time, low bits first, with the high bit set on
            // every byte except the last. For example, 300 becomes 0xAC 0x02.
            while (id >= 0x80) { buf[offset++] = (byte)(id | 0x80); id >>= 7; }
            buf[offset++] = (byte)id;
            BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(offset), Quantize(st.Position.X, 0f));
            BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(offset + 2), Quantize(st.Position.Y, -20f));
            BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(offset + 4), Quantize(st.Position.Z, 0f));
            BinaryPrimitives.WriteUInt16LittleEndian(buf.AsSpan(offset + 6), (ushort)(int)MathF.Round(st.Rotation * RotationScale));
            buf[offset + 8] = (byte)st.State;
            offset += 9;
        }
        // The trim matters because the buffer was sized for the longest ids.
        return buf[..offset];
    }

    private static ushort Quantize(float v, float origin)
    {
        // With the default origin 0, 3.25 becomes 325. With the y origin, -5 becomes 1500. Values
        // outside 0–655.35 after the shift are clamped.
        float q = MathF.Round((v - origin) * PositionScale);
        return (ushort)(float.IsNaN(q) ? 0f : Math.Clamp(q, 0f, ushort.MaxValue));
    }
}
