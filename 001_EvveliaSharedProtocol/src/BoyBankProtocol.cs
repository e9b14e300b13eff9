using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>BoyBankGold — 은행 금화 정산 골드 이체 결과.</summary>
[MemoryPackable]
public partial record BoyBankGold(long BankerId, long Amount) : IMessage;

/// <summary>BoyBankLogRequest — 최근 은행 내역 조회 요청.</summary>
[MemoryPackable]
public partial record BoyBankLogRequest(long BankerId) : IMessage;

/// <summary>BoyBankLog 항목 — 이름·종류·대상·수량·골드·경과초.</summary>
[MemoryPackable]
public partial record struct BoyBankLogEntry(string Name, BoyBankAction Action, string TemplateId, int Quantity, long Gold, double AgoSeconds);

/// <summary>BoyBankLog — 최근 은행 내역. Entries는 MemoryPack(항목).</summary>
[MemoryPackable]
public partial record BoyBankLog(long BoyId, BoyBankLogEntry[] Entries) : IMessage;
