using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>Server → Client (Login push): unread/total mail counts + latest sender.</summary>
[MemoryPackable]
public partial record MailStatus(int Unread, int Total, string NewFrom) : IMessage;

/// <summary>Error → Client (generic).</summary>
[MemoryPackable]
public partial record MailError(string Code) : IMessage;
