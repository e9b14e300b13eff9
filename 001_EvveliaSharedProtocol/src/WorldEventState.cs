using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>The live state of a server-wide world event, sent from the server to clients.</summary>
[MemoryPackable]
public partial record WorldEventState(
    string EventId, string Name, WorldEventPhase Phase,
    float SecondsLeft,      // seconds remaining in the current phase
    int Wave, int Waves,    // current wave and total number of waves
    byte Boss,
    int Contribution,       // the receiving player's contribution
    string[] Sites) : IMessage;        // labels of the event's sites

/// <summary>The boss of a world event, carried as a byte in <see cref="WorldEventState.Boss"/>.</summary>
public enum WorldEventBossState : byte { None = 0, Fighting, Downed }
