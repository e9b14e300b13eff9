using MemoryPack;

namespace Evvelia.Shared.Protocol
{
  [MemoryPackable]
  public partial record UpgradeLevelInfo(
      int Level,
      float Chance,
      long Gold,
      long GoldPerItemLevel,
      UpgradeMaterialInfo[] Materials,
      bool DowngradeOnFail
  );

  [MemoryPackable]
  public partial record UpgradeRulesInfo(
      float StatPercentPerLevel,
      UpgradeLevelInfo[] Levels
  );
}
