using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// A single mail entry: sender, subject, body, attached gold and items, and its state.
/// </summary>
[MemoryPackable]
public partial record struct MailInfo(
    long Id,
    string From,
    string Subject,
    string Body,
    long Gold,
    ItemSlotInfo[] Items,
    bool Read,
    bool Returned,
    float ExpiresInSeconds,
    float SentAgoSeconds);   // how long ago the mail was sent
