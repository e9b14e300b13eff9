// Stand-in for the game's server: the post's prices and the travel fires (Yol ateşleri) of each map.
using Evvelia.Shared;

namespace Evvelia.Server;

public static partial class Content
{
    /// <summary>Letters an inbox holds.</summary>
    public const int MailCapacity = 50;
    /// <summary>Postage: a base price and a price per attached item.</summary>
    public const long PostageBase = 15, PostagePerItem = 5;
    public const int MailAttachMax = 4, MailSubjectMax = 40, MailBodyMax = 400;
    /// <summary>A letter not taken returns after 30 days.</summary>
    public const float MailKeepSeconds = 30 * 86400;

    /// <summary>A travel fire: a camp fire belongs to its side, the others to everyone.</summary>
    public sealed record TravelFire(string Id, string Name, int Map, float X, float Z, Side Side = Side.None);

    /// <summary>Within this distance a fire is discovered and counts as the one the player stands at.</summary>
    public const float FireRadius = 8;
    public const float FireChannelSeconds = 3;
    public const float FireCooldownSeconds = 20;

    public static readonly TravelFire[] TravelFires =
    {
        new("ak_yurt_atesi", "Ak Yurt Ateşi", 1, 71, 64, Side.AkBoylar),
        new("boz_yurt_atesi", "Bozkurt Yurt Ateşi", 1, 441, 448, Side.BozkurtBoylari),
        new("kayrak_hani_atesi", "Kayrak Hanı Ateşi", 1, 229, 233),
        new("bozkir_yol_atesi", "Bozkır Yol Ateşi", 1, 270, 266),
    };

    /// <summary>Travel price between two points: 5 akçe and one more for every 10 m.</summary>
    public static long FireCost(float fromX, float fromZ, TravelFire to) =>
        5 + (long)(MathF.Sqrt((to.X - fromX) * (to.X - fromX) + (to.Z - fromZ) * (to.Z - fromZ)) / 10);
}
