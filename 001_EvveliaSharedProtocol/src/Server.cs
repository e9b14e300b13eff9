/*
 * Encounter progress states and a MemoryPack-serializable per-encounter summary with alive and
 * total counts.
 */
using MemoryPack;

namespace Evvelia.Shared.Protocol;

public enum EncounterState : byte
{
  Pending,
  InCombat,
  Success,
  Wipe,
  Dead
}

[MemoryPackable] 
public partial record struct EncounterInfo (
  string Id,
  string Name,
  string Boss,
  EncounterState State,
  int Alive,
  int Total
);
