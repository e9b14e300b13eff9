using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// 전장 세션의 진영별 점수판을 요청한다. 실어 보내는 값은 없다.
/// </summary>
[MemoryPackable]
public partial record WarScoreboardRequest : IMessage;

/// <summary>
/// 진영 점수판의 <i>개인</i> 행. 인물 식별값·이름·진영·직업과 함께
/// 처치·전사·점령 횟수, 점수, 정신력(<see cref="San"/>)을 싣는다.
/// </summary>
[MemoryPackable]
public partial record struct WarScoreRow(
    long CharacterId,
    string Name,
    Side Side,
    CharacterClass Class,
    int Kills,
    int Deaths,
    int Captures,
    int Score,
    int San);
