using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// 전장에서 일어난 일을 클라이언트에 알리는 이벤트. 종류, 진영, 관련 지점,
/// 그리고 선택적인 설명 문구를 싣는다.
/// </summary>
[MemoryPackable]
public partial record WarEvent(
    WarEventKind Kind,
    Side Side,
    string PointId,
    string? Text = null) : IMessage;
