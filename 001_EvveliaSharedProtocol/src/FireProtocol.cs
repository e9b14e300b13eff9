using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Sorguyu atan client. Server tüm aktif <see cref="FireDiscovered"/>'larla cevap verir.
/// </summary>
[MemoryPackable]
public partial record FireListRequest : IMessage;

/// <summary>
/// Server → client unicast. "Bu fire isim/ID ile teşhir edilebilir." Client UI listesi;
/// kullanıcı tıkladığında <see cref="FireTravel"/> atar.
/// </summary>
[MemoryPackable]
public partial record FireDiscovered(string FireId, string Name) : IMessage;

/// <summary>
/// Client → Server. Oyuncu listeden bir fire seçti, AOE'sine ışınlan.
/// Server validation: FireId gerçekten bir Fire olmalı, aktif (kapatılmamış) olmalı.
/// </summary>
[MemoryPackable]
public partial record FireTravel(string ToFireId) : IMessage;

/// <summary>
/// Client → Server. Client UI'da butona-bas-tut channel'ı başlattı. Server authoritative:
/// kanal süresi boyunca Player hareketi engellenir (veya resolve anında engel uygulanır).
/// </summary>
[MemoryPackable]
public partial record FireChannel(long EntityId, string FireId, float Duration) : IMessage;

/// <summary>
/// Client → Server. Channel iptali. Server PlayerMoved bekleyen kanalı temizler.
/// </summary>
[MemoryPackable]
public partial record FireChannelStop(long EntityId, string Reason) : IMessage;
