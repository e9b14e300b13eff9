/*
 * Declares footstep surface and species codes with explicit int values, so each number stays
 * fixed.
 */
namespace Evvelia.Client
{
    public enum StepSurface : int { Grass = 0, Dirt = 1, Stone = 2, Snow = 3, Ash = 4, Wood = 5 }
    public enum StepSpecies : int { Human = 0, Wolf = 1, Horse = 2, Giant = 3 }
}
