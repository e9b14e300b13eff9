using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>Single fire entry within a zone fire list.</summary>
[MemoryPackable]
public partial record struct FireInfo(string Id, string Name, float X, float Z, bool Discovered, long Cost);

/// <summary>Server → Client (on entering a Stop): zone fires + cooldown.</summary>
[MemoryPackable]
public partial record FireList(int ZoneId, FireInfo[] Fires, string NearFireId, float CooldownSeconds) : IMessage;
