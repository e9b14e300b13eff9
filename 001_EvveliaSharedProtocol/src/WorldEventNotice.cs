using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>A short announcement about a world event, such as a wave starting, being
/// cleared or failing, with its display text in <see cref="Text"/>.</summary>
[MemoryPackable]
public partial record WorldEventNotice(string EventId, WorldEventNoticeKind Kind, string Text) : IMessage;
