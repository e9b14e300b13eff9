using Godot;

namespace Evvelia.Client;

/// <summary>Central sound-effect vocabulary — every gameplay event maps to a name or pool here.</summary>
public static class Sfx
{
  // Grouped pools — chosen at random per play for variety.
  public static readonly string[] Hits = { "impactPunch_medium_000", "impactPunch_medium_001" };
  /// <summary>
  /// Pick draws uniformly with Random.Shared, so every entry here is equally likely; an empty pool
  /// would make Pick throw.
  /// </summary>
  public static readonly string[] Steps = { "footstep_grass_000", "footstep_grass_001", "footstep_grass_002", "footstep_grass_003",
                                            "rec_step_1", "rec_step_2", "rec_step_3", "rec_step_4", "rec_step_5",
                                            "rec_step_6", "rec_step_7", "rec_step_8", "rec_step_9", "rec_step_10" };
  /// <summary>
  /// The single sounds are plain names passed straight to Audio, so a misspelled constant fails
  /// only when played.
  /// </summary>
  public const string Crit = "impactPunch_heavy_000";
  public const string Miss = "cloth1";
  public const string Coins = "handleCoins";
  public const string Loot = "handleCoins2";
  public const string Click = "ui_click";
  public const string WindowOpen = "ui_open";
  public const string WindowClose = "ui_close";
  public const string Error = "ui_error";
  public const string QuestAccept = "ui_quest_accept";
  public const string QuestComplete = "ui_quest_complete";
  public const string LevelUp = "ui_levelup";
  public const string LootPickup = "loot_pickup";
  public const string UpgradeSuccess = "upgrade_success";
  public const string UpgradeFail = "upgrade_fail";
  public const string Death = "death";
  public const string Respawn = "respawn";
  public const string Portal = "portal";
  public const string WarHorn = "war_horn";

  // Buses
  public const string SfxBus = "SFX";
  /// <summary>
  /// Bus names must match the buses Audio.EnsureBuses creates, or Play routes to a bus that does
  /// not exist.
  /// </summary>
  public const string UiBus = "UI";

  /// <summary>Build the audio buses.</summary>
  public static void Init() => Audio.EnsureBuses();

  /// <summary>Re-apply saved volumes to the buses (after settings sliders move).</summary>
  public static void ApplyVolumes() => Audio.ApplyVolumes();

  /// <summary>Pick a random sound from a named pool.</summary>
  public static string Pick(string[] names) => names[System.Random.Shared.Next(names.Length)];

  /// <summary>Play a 2D (non-positional) sound, on the SFX bus by default.</summary>
  public static void Play(Node owner, string name, float volumeDb = -8f, float pitchJitter = 0.05f, string bus = SfxBus)
  {
    // The owner argument is unused; with no Audio instance yet the call does nothing instead of
    // throwing.
    Audio.I?.Play(name, volumeDb, bus, 1f, pitchJitter);
  }

  /// <summary>Play a UI sound (clicks, opens). Always on the UI bus, tight pitch.</summary>
  public static void Ui(string name, float volumeDb = -6f, float pitch = 1f)
  {
    // Fixed jitter of 0.01 keeps repeated clicks sounding alike while the caller still sets the
    // base pitch.
    Audio.I?.Play(name, volumeDb, UiBus, pitch, 0.01f);
  }

  /// <summary>Spatial sound at a 3D world position (others' attacks, world events).</summary>
  public static void PlayAt(Node3D parent, Vector3 at, string name, float volumeDb = -6f)
  {
    // The parent argument is unused; only the world position reaches Audio, with base pitch 1 and
    // jitter 0.05.
    Audio.I?.PlayAt(at, name, volumeDb, 1f, 0.05f);
  }
}
