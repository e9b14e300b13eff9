using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record LfgListRequest(LfgActivity Activity, int Level) : IMessage;

[MemoryPackable]
public partial record LfgList(LfgListing[] Listings, LfgListing? Mine) : IMessage;

[MemoryPackable]
public partial record LfgError(string Code) : IMessage;

//-parties
[MemoryPackable]
public partial record BoyCreate(string Name, int Tamga) : IMessage;

[MemoryPackable]
public partial record BoyInvite(string TargetName) : IMessage;
