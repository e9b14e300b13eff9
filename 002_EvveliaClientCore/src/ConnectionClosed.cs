using MemoryPack;
using Evvelia.Shared.Protocol;

namespace Evvelia.ClientCore;

/// <summary>Yapay ileti: bağlantı koptuğunda gelen kutusuna yazılır; böylece
/// <see cref="GameConnection.WaitForAsync{T}"/> zaman aşımını beklemeden kopma sebebini bildirir.</summary>
[MemoryPackable]
public sealed partial record ConnectionClosed(string Reason) : IMessage;
