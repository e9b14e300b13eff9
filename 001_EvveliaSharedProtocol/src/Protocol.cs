using MemoryPack;
#pragma warning disable CS0169
#pragma warning disable CS1591

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record MailOpen(long PostId, string PostName, Evvelia.Shared.Protocol.MailInfo[] Inbox, int Capacity, long PostageBase, long PostagePerItem) : IMessage;

[MemoryPackable]
public partial record MailSend(long PostId, string To, string Subject, string Body, long Gold, int[] BagSlots) : IMessage;

[MemoryPackable]
public partial record MailSent(long MailId, string To, long Postage) : IMessage;
