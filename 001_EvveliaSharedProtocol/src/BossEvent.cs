using MemoryPack;
namespace Evvelia.Shared.Protocol;

[MemoryPackable]
/// <summary>汎用ボス演出イベント (Phase 変更・放送テキスト)</summary>
public partial record BossEvent(long EntityId, BossEventKind Kind, int Phase, string Text) : IMessage;
