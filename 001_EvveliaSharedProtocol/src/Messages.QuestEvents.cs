using MemoryPack;

namespace Evvelia.Shared.Protocol
{
    /// <summary>퀘스트 진행 이벤트가 서버에서 일어난 의미. 클라 UI가 “어떤 카피를 띄울지” 고르는 단서.</summary>
    public enum QuestEventKind : byte
    {
        /// <summary>알 수 없음/초기값.</summary>
        None = 0,
        /// <summary>일반 스텝이 시작됨.</summary>
        StepBegan = 1,
        /// <summary>내 웨이브가 시작됨.</summary>
        WaveBegan = 2,
        /// <summary>내가 웨이브를 클리어함.</summary>
        WaveCleared = 3,
        /// <summary>방어전이 시작됨. WardEntityId = 내가 지킬 상자.</summary>
        FloorDefenceStarted = 4,
        /// <summary>방어전 웨이브가 시작됨.</summary>
        FloorDefenceWaveBegan = 5,
        /// <summary>방어전 웨이브가 끝나고 쿨다운에 들어갔다. SecondsLeft = 다음 웨이브까지 남은 초.</summary>
        FloorDefenceWaveCooldown = 6,
        /// <summary>이번 층 방어전에서 내가 탈락했다(상자 파괴).</summary>
        FloorDefenceEliminated = 7,
        /// <summary>최종 보물 보상이 생성됐다.</summary>
        RewardChestSpawned = 8,
        /// <summary>퀘스트가 완료됐다.</summary>
        QuestCompleted = 9,
        /// <summary>퀘스트 내러티브의 한 행(Text)을 그대로 로그에 보낸다.</summary>
        NarrativeLine = 10,
    }

    /// <summary>
    /// 서버가 클라에게 보내는 “퀘스트가 지금 뭘 하는지” 알림.
    /// </summary>
    [MemoryPackable]
    public partial record QuestStepEvent(
        string QuestId,
        int Step,
        QuestEventKind Kind,
        /// <summary>관련 상자 id(Ward/보상 등). 없으면 0.</summary>
        long WardEntityId,
        /// <summary>방어전 웨이브 관련 정수(없으면 0).</summary>
        int Wave,
        /// <summary>방어전 총 라운드. 없으면 0.</summary>
        int Waves,
        /// <summary>쿨다운 남은 초(FloorDefenceWaveCooldown). 없으면 0.</summary>
        float SecondsLeft,
        /// <summary>화면에 보일 문구.</summary>
        string Text
    ) : IMessage;

    /// <summary>
    /// 클라가 패널을 열었음을 알린다.
    /// </summary>
    [MemoryPackable]
    public partial record UiOpened(UiPanel Panel) : IMessage;

    /// <summary>
    /// 피드백 종류.
    /// <para>① 버그/요청.</para>
    /// <para>② 타이틀화면 전환.</para>
    /// <para>③ SFX 켜기/끄기.</para>
    /// </summary>
    public enum FeedbackKind : byte
    {
        /// <summary>
        /// Values are serialized as a single byte, so each number is part of the wire format shared
        /// by client and server; renumbering or reusing one breaks peers built from the older
        /// definitions.
        /// </summary>
        Bug = 1,
        Request = 2,
        /// <summary>
        /// The three Title values are alternatives for the title-screen switch, and the receiver
        /// tells them apart only by these numbers.
        /// </summary>
        TitleNone = 3,
        TitleTouch = 4,
        TitleGesture = 5,
        /// <summary>
        /// SfxOff and SfxOn are separate kinds rather than one kind with a flag, so the toggle
        /// state travels in Kind itself.
        /// </summary>
        SfxOff = 6,
        SfxOn = 7,
    }

    /// <summary>
    /// 클라 피드백(버그/요청/타이틀·SFX 토글)을 서버로 보낸다.
    /// </summary>
    [MemoryPackable]
    public partial record FeedbackSubmit(
        FeedbackKind Kind,
        /// <summary>본문. 토글류는 빈 문자열.</summary>
        string Text,
        /// <summary>클라 버전. 토글류는 빈 문자열.</summary>
        string ClientVersion,
        /// <summary>최근 로그. 버그/요청 제출 시에만 포함(나머지는 빈 배열).</summary>
        string[] RecentLog
    ) : IMessage;
}
