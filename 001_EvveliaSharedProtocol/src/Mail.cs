using System.Diagnostics.CodeAnalysis;
using MemoryPack;


namespace Evvelia.Shared.Protocol;

/// <summary>
/// 1통 또는 전체 우편함 비우기.
/// </summary>
[MemoryPack.MemoryPackable]
public partial record MailTake(long PostId, long MailId, int Slot) : IMessage
{
    /// <summary>
    /// Slot sentinel: when negative, Slot selects a mode instead of an attachment slot, so real
    /// slot indexes must stay non-negative.
    /// </summary>
    public const int MailTakeGold = -1;
    /// <summary>
    /// Collects every mail's attachments; must stay distinct from MailTakeGold.
    /// </summary>
    public const int MailTakeAll  = -2;
}

/// <summary>
/// unread → opened 상태 전이.
/// </summary>
[MemoryPack.MemoryPackable]
public partial record MailRead(long MailId) : IMessage;

/// <summary>
/// 1통 삭제.
/// </summary>
[MemoryPack.MemoryPackable]
public partial record MailDelete(long PostId, long MailId) : IMessage;

/// <summary>
/// 우편 변경. Mail이 null이면 삭제, non-null이면 갱신.
/// </summary>
[MemoryPack.MemoryPackable]
public partial record MailUpdate(long MailId, MailInfo? Mail) : IMessage;
