using System.Diagnostics.CodeAnalysis;
using MemoryPack;


namespace Evvelia.Shared.Protocol;

/// <summary>
/// Empties one mail or the whole mailbox.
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
/// unread → opened state transition.
/// </summary>
[MemoryPack.MemoryPackable]
public partial record MailRead(long MailId) : IMessage;

/// <summary>
/// Deletes one mail.
/// </summary>
[MemoryPack.MemoryPackable]
public partial record MailDelete(long PostId, long MailId) : IMessage;

/// <summary>
/// Mail change. A null Mail means it was deleted; a non-null one means it was updated.
/// </summary>
[MemoryPack.MemoryPackable]
public partial record MailUpdate(long MailId, MailInfo? Mail) : IMessage;
