/*
 * Checks the shared wire codec: records survive Encode and TryDecode with their type and values
 * intact, and damaged input gives null instead of an exception. It also checks that a Snapshot
 * packed into SnapshotPacked and unpacked keeps its tick, ack and entity states, with positions
 * and rotation compared within small tolerances. A directly truncated packing must throw
 * FormatException.
 */
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Tests;

public class ProtocolTests
{
    [Fact]
    public void Codec_RoundTripsTheConcreteRecord()
    {
        var sent = new ChatMessage(ChatChannel.Party, 7, "Ayaz", Side.AkBoylar, "selam", 1234, "");
        var back = Codec.TryDecode(Codec.Encode(sent));
        Assert.IsType<ChatMessage>(back);
        // Records compare by value, so equality here covers every field that was sent.
        Assert.Equal(sent, back);
        // A different record of the same shape decodes to its own type through its union tag.
        Assert.IsType<Hello>(Codec.TryDecode(Codec.Encode(new Hello(24, "t"))));
    }

    [Fact]
    public void Codec_TryDecode_GivesNullForBadInput()
    {
        Assert.Null(Codec.TryDecode(ReadOnlySpan<byte>.Empty));
        // A zero-filled buffer one byte over MaxMessageSize is refused, whatever its content.
        Assert.Null(Codec.TryDecode(new byte[Codec.MaxMessageSize + 1]));
        Assert.Null(Codec.TryDecode(new byte[] { 250, 1, 2, 3 }));
        var good = Codec.Encode(new ChatSend(ChatChannel.Say, "merhaba dünya", ""));
        // Cutting 4 bytes off a valid encoding must also give null.
        Assert.Null(Codec.TryDecode(good.AsSpan(0, good.Length - 4)));
    }

    [Fact]
    public void SnapshotPacked_UnpacksToTheSnapshotItWasPackedFrom()
    {
        var snap = new Snapshot(42, 9, new[]
        {
            new EntityState(1, new Vec3(12.5f, 3.25f, 200f), 1.5f, MoveState.Run),
            new EntityState(1L << 40, new Vec3(0f, -20f, 655f), -3f, MoveState.Idle),
        });
        var back = Assert.IsType<SnapshotPacked>(Codec.TryDecode(Codec.Encode(SnapshotPacked.Pack(snap)))).Unpack();
        Assert.Equal(snap.Tick, back.Tick);
        Assert.Equal(snap.AckSeq, back.AckSeq);
        Assert.Equal(2, back.Entities.Length);
        for (int i = 0; i < 2; i++)
        {
            var (a, b) = (snap.Entities[i], back.Entities[i]);
            Assert.Equal(a.EntityId, b.EntityId);
            Assert.Equal(a.State, b.State);
            // Positions are compared to within 0.01 and rotation to within 0.001, so packing may
            // round values within those limits.
            Assert.Equal(a.Position.X, b.Position.X, 0.01f);
            Assert.Equal(a.Position.Y, b.Position.Y, 0.01f);
            Assert.Equal(a.Position.Z, b.Position.Z, 0.01f);
            Assert.Equal(a.Rotation, b.Rotation, 0.001f);
        }
        // A truncated record is refused rather than read past its end.
        Assert.Throws<FormatException>(() => SnapshotPacking.Unpack(SnapshotPacking.Pack(snap.Entities)[..5]));
    }
}
