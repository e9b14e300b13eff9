/*
 * Drives a rider along a path with a camera following it, and supplies the Turkish UI strings for
 * the boy and border-war screens. MountDriver works per frame: it advances heading and offset from
 * Start, resets after 30 units, snaps the rider to terrain height and places the active camera
 * beside it. BoyWarTexts is stateless: constants, server code-to-message maps and a countdown
 * clock formatter.
 */
using System;
using Godot;
using Evvelia.ClientCore;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using Side = Evvelia.Shared.Side;

namespace Evvelia.Client;

/// <summary>
/// Biniciyi düz ya da dairesel bir yolda sürer, belli bir mesafeden sonra başa
/// sarar ve etkin kamerayı binicinin yanında onunla birlikte taşır.
/// </summary>
public partial class MountDriver : Node
{
    /// <summary>
    /// Chooses which pair of camera and look-at offsets _Process uses.
    /// </summary>
    public enum CamMode { Side, ThreeQuarter }

    public Avatar? Rider { get; init; }
    public Vector3 Start { get; init; }
    public float Speed { get; set; }
    public float TurnRate { get; set; }                 // rad/sn (daire için > 0)
    public CamMode Cam { get; set; }
    public int Runs { get; private set; }               // başa sarış sayısı

    /// <summary>
    /// _off is the horizontal offset from Start, _heading the accumulated turn in radians and _run
    /// the distance travelled since the last reset.
    /// </summary>
    Vector3 _off;                                       // sınırın içinde dolaş
    float _heading;
    float _run;

    public override void _Process(double delta)
    {
        // Returning before any state changes means the path pauses, rather than advancing, while
        // the rider is invalid.
        if (!GodotObject.IsInstanceValid(Rider)) return;
        float dt = (float)delta;
        _heading += TurnRate * dt;
        // At heading 0 this is (1,0,0), so TurnRate 0 gives a straight run along +X; it matches
        // the X axis of the basis built below, keeping the camera aligned with the motion.
        Vector3 dir = new(Mathf.Cos(_heading), 0f, -Mathf.Sin(_heading));
        _off += dir * Speed * dt;
        _run += Speed * dt;
        // The distance limit usually fires first: Speed 6 and TurnRate 0.5 trace a circle of
        // radius 12, but _run passes 30 after 5 s. Exactly 30 does not reset.
        if (_run > 30f || _off.Length() > 30f)          // başa sar: kamera/ayak izi ölçümü temiz başlar
        { _off = Vector3.Zero; _run = 0f; _heading = 0f; Runs++; }
        // Only the height comes from the terrain, so _off stays flat.
        Vector3 p = Start + _off; p.Y = WorldBuilder.HeightAt(p.X, p.Z);
        Rider.Position = p;
        Rider.Rotation = new Vector3(0f, Formulas.YawFromDirection(dir.X, dir.Z), 0f);
        // Yanal izleme: kamera atın sağında, atla aynı hızla.
        Camera3D? cam = GetViewport().GetCamera3D();
        // Without a camera the rider still moves; only following is skipped.
        if (cam is null) return;
        Basis heading = Basis.Identity.Rotated(Vector3.Up, _heading);
        // The Side offset lies mostly along local +Z, perpendicular to the motion, so the camera
        // sits beside the rider. ThreeQuarter mixes forward and sideways.
        Vector3 camOff = Cam == CamMode.Side ? new Vector3(0.4f, 1.5f, 5.2f) : new Vector3(3.4f, 1.8f, 3.2f);
        Vector3 look = Cam == CamMode.Side ? new Vector3(0.6f, 1.35f, 0f) : new Vector3(0f, 1.35f, 0f);
        // The camera is recomputed from p every frame, so it moves at the rider's speed.
        cam.GlobalPosition = p + heading * camOff;
        cam.LookAt(p + heading * look, Vector3.Up);
    }
}

public static class BoyWarTexts
{
    public const string BoyTitle = "Boy";
    public const string BoyNoneIntro = "Bir boyda değilsin. Kendi boyunu kur ya da bir Han'ın ya da Bey'in davetini bekle.";
    public const string BoyNamePlaceholder = "Boy adı (ör. Kara Kurtlar)";
    public const string BoyNameHint = "3-20 harf; sözcükler arasında tek boşluk, rakam ve işaret yok.";
    public const string BoyCreate = "Boy kur";
    public const string BoyPickTamga = "Tamganı seç:";
    public const string BoyInvitePlaceholder = "Karakter adı";
    public const string BoyInviteButton = "Davet et";
    public const string BoyLeave = "Boydan ayrıl";
    public const string BoyChangeTamga = "Tamgayı değiştir";
    public const string BoyInviteTitle = "Boy daveti";
    public const string Accept = "Kabul";
    public const string Decline = "Reddet";
    public const string Cancel = "Vazgeç";
    public const string WarTitle = "Sınır Savaşı";
    public const string ScoreboardTitle = "Skor tablosu";
    public const string ScoreboardEmpty = "Henüz bir sınır savaşı kaydı yok.";
    public const string GmUsage = "Kullanım: /gm <komut> (ör. /gm duyuru Merhaba)";
    /// <summary>
    /// A property rather than a const because it interpolates Texts.Gold.
    /// </summary>
    public static string BoyCost => $"Bedel: 100 {Texts.Gold}";

    /// <summary>
    /// Unknown ranks yield an empty string.
    /// </summary>
    public static string RankName(BoyRank r) => r switch
    {
        BoyRank.Han => "Han",
        BoyRank.Bey => "Bey",
        BoyRank.Er => "Er",
        _ => "",
    };

    public static string MemberCount(int n) => $"Üye: {n}/50";

    public static string InviteText(BoyInviteReceived inv) => $"{inv.FromName} seni \"{inv.BoyName}\" boyuna çağırıyor.";

    /// <summary>
    /// lastMember is tested first, so a Han who is the last member gets the disband warning, not
    /// the succession one.
    /// </summary>
    public static string LeaveConfirm(string boy, bool lastMember, bool han) =>
        !lastMember
            ? han
                ? $"\"{boy}\" boyundan ayrılınca hanlık en kıdemli Bey'e geçer. Emin misin?"
                : $"\"{boy}\" boyundan ayrılmak istediğine emin misin?"
            : $"\"{boy}\" boyunun son üyesisin. Ayrılırsan boy dağılır. Emin misin?";

    public static string TransferConfirm(string name) => $"Hanlık {name} adlı üyeye devredilsin mi? Sen Bey olursun.";
    public static string KickConfirm(string name) => $"{name} boydan çıkarılsın mı?";

    /// <summary>
    /// An empty or null code gets the generic message. An unrecognised code is appended in
    /// parentheses so it stays visible.
    /// </summary>
    public static string BoyError(string code) => code switch
    {
        "invalid_name" => "Geçersiz boy adı: 3-20 harf; sözcükler arasında tek boşluk, rakam ve işaret yok.",
        "name_taken" => "Bu boy adı alınmış.",
        "bank_not_empty" => ItemsUi.BoyBankErrorText(code),
        "invalid_tamga" => "Geçersiz tamga.",
        "already_in_boy" => "Zaten bir boydasın ya da o oyuncu bir boyda.",
        "no_gold" => $"Akçen yetmiyor (boy kurmak 100 {Texts.Gold}).",
        "not_in_boy" => "Bir boyda değilsin.",
        "no_permission" => "Rütben buna yetmiyor.",
        "not_found" => "Oyuncu bulunamadı ya da çevrimiçi değil.",
        "self" => "Bunu kendine yapamazsın.",
        "other_side" => "Öbür taraftan biri boyuna giremez.",
        "boy_full" => "Boy dolu (50 üye).",
        "target_busy" => "O oyuncu başka bir daveti yanıtlıyor.",
        "no_invite" => "Geçerli bir boy daveti yok (süresi dolmuş olabilir).",
        "not_member" => "O oyuncu boyunda değil.",
        "invalid_rank" => "Geçersiz rütbe.",
        "dead" => "Ölüyken yapılamaz.",
        "invite_declined" => "Boy davetin reddedildi.",
        "invite_expired" => "Boy davetin yanıtlanmadı, süresi doldu.",
        "" or null => "Boy işlemi yapılamadı.",
        _ => $"Boy işlemi yapılamadı ({code}).",
    };

    /// <summary>
    /// Any other reason falls back to a neutral message.
    /// </summary>
    public static string BoyLeft(string reason) => reason switch
    {
        "left" => "Boydan ayrıldın.",
        "kicked" => "Boydan çıkarıldın.",
        "disbanded" => "Boy dağıldı.",
        _ => "Artık bir boyda değilsin.",
    };

    /// <summary>
    /// Negative input clamps to 0 and partial seconds round up: 59.2 becomes "01:00" and 3725
    /// becomes "1:02:05". Hours are not zero-padded.
    /// </summary>
    public static string Clock(double seconds)
    {
        int t = (int)Math.Ceiling(Math.Max(0.0, seconds));
        return t >= 3600
            ? $"{t / 3600}:{(t / 60) % 60:00}:{t % 60:00}"
            : $"{t / 60:00}:{t % 60:00}";
    }

    public static string NextWar(double seconds) => $"Sınır savaşına: {Clock(seconds)}";
    public static string Buff(Side side, double seconds) => $"{Texts.SideName(side)}: %5 deneyim, kalan {Clock(seconds)}";

    public static string Winner(Side side) => side == Side.None ? "Berabere" : $"Kazanan: {Texts.SideName(side)}";
    /// <summary>
    /// Side.None and any unlisted side show a dash.
    /// </summary>
    public static string ShortSide(Side s) => s switch { Side.AkBoylar => "Ak", Side.BozkurtBoylari => "Bozkurt", _ => "—" };
    public static string SanGained(long amount, long total) => $"+{amount} Şan (toplam {total})";

    /// <summary>
    /// Eight headers, in scoreboard display order.
    /// </summary>
    public static readonly string[] ScoreColumns = { "Ad", "Taraf", "Sınıf", "Öldürme", "Ölüm", "Ele geçirme", "Puan", "Şan" };
}
