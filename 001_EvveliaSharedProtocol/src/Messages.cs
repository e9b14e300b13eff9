using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>Server to client. Live (<see cref="Final"/> false) or end-of-battle (true) scoreboard.</summary>
[MemoryPackable]
public partial record WarScoreboard(bool Final, Side Winner, int ScoreAk, int ScoreBozkurt,
    WarScoreRow[] Rows) : IMessage;

/// <summary>Server to client. A balance change with the new total and its reason.</summary>
[MemoryPackable]
public partial record SanUpdate(long Amount, long Total, string Reason) : IMessage;

/// <summary>Client to server. Developer/moderator command.</summary>
[MemoryPackable]
public partial record GmCommand(string Text) : IMessage;

/// <summary>Server to client. Reply to a <see cref="GmCommand"/>.</summary>
[MemoryPackable]
public partial record GmResult(bool Ok, string Text) : IMessage;
