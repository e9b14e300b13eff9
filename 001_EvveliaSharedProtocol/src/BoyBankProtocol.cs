using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>BoyBankGold — moves gold into or out of the Boy bank.</summary>
[MemoryPackable]
public partial record BoyBankGold(long BankerId, long Amount) : IMessage;

/// <summary>BoyBankLogRequest — request for the recent Boy bank history.</summary>
[MemoryPackable]
public partial record BoyBankLogRequest(long BankerId) : IMessage;

/// <summary>BoyBankLog entry — name, action, item, quantity, gold, seconds ago.</summary>
[MemoryPackable]
public partial record struct BoyBankLogEntry(string Name, BoyBankAction Action, string TemplateId, int Quantity, long Gold, double AgoSeconds);

/// <summary>BoyBankLog — recent Boy bank history. Entries are MemoryPack entry records.</summary>
[MemoryPackable]
public partial record BoyBankLog(long BoyId, BoyBankLogEntry[] Entries) : IMessage;
