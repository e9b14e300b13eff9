using MemoryPack;

namespace Evvelia.Shared.Protocol
{
    /// <summary>What a quest progress event that happened on the server means. The client UI uses it to pick “which text to show”.</summary>
    public enum QuestEventKind : byte
    {
        /// <summary>Unknown/initial value.</summary>
        None = 0,
        /// <summary>A regular step began.</summary>
        StepBegan = 1,
        /// <summary>My wave began.</summary>
        WaveBegan = 2,
        /// <summary>I cleared the wave.</summary>
        WaveCleared = 3,
        /// <summary>Floor defence began. WardEntityId = the chest I must guard.</summary>
        FloorDefenceStarted = 4,
        /// <summary>A floor defence wave began.</summary>
        FloorDefenceWaveBegan = 5,
        /// <summary>A floor defence wave ended and the cooldown began. SecondsLeft = seconds left until the next wave.</summary>
        FloorDefenceWaveCooldown = 6,
        /// <summary>I was eliminated from this floor's defence (chest destroyed).</summary>
        FloorDefenceEliminated = 7,
        /// <summary>The final treasure reward chest spawned.</summary>
        RewardChestSpawned = 8,
        /// <summary>The quest was completed.</summary>
        QuestCompleted = 9,
        /// <summary>Sends one line (Text) of the quest narrative to the log as is.</summary>
        NarrativeLine = 10,
    }

    /// <summary>
    /// Notice the server sends the client about “what the quest is doing now”.
    /// </summary>
    [MemoryPackable]
    public partial record QuestStepEvent(
        string QuestId,
        int Step,
        QuestEventKind Kind,
        /// <summary>Id of the related chest (ward, reward, etc.). 0 if none.</summary>
        long WardEntityId,
        /// <summary>Floor defence wave number (0 if none).</summary>
        int Wave,
        /// <summary>Total floor defence waves. 0 if none.</summary>
        int Waves,
        /// <summary>Cooldown seconds left (FloorDefenceWaveCooldown). 0 if none.</summary>
        float SecondsLeft,
        /// <summary>Text to show on screen.</summary>
        string Text
    ) : IMessage;

    /// <summary>
    /// Tells the server that the client opened a panel.
    /// </summary>
    [MemoryPackable]
    public partial record UiOpened(UiPanel Panel) : IMessage;

    /// <summary>
    /// Feedback kind.
    /// <para>① Bug/request.</para>
    /// <para>② Title-screen switch.</para>
    /// <para>③ SFX on/off.</para>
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
    /// Sends client feedback (bug/request, title and SFX toggles) to the server.
    /// </summary>
    [MemoryPackable]
    public partial record FeedbackSubmit(
        FeedbackKind Kind,
        /// <summary>Body text. Empty string for toggles.</summary>
        string Text,
        /// <summary>Client version. Empty string for toggles.</summary>
        string ClientVersion,
        /// <summary>Recent log. Included only when a bug/request is submitted (an empty array otherwise).</summary>
        string[] RecentLog
    ) : IMessage;
}
