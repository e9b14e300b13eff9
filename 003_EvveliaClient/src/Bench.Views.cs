using System.Collections.Generic;
using Godot;

namespace Evvelia.Client;

public partial class Bench : Node3D
{
    /// <summary>
    /// Bir ölçüm görünümü: adı, haritası, kamera konumu ve bakış noktası, saat. From ve At'ın Y'si
    /// zeminden yüksekliktir; Player verilirse gün döngüsü (mağara payı) kamera yerine oradan
    /// hesaplanır.
    /// </summary>
    public record View(string Name, int Map, Vector3 From, Vector3 At, float Hour, Vector3? Player = null);

    /// <summary>
    /// Görünümler, koşu sırasıyla (binek_yakin en sonda). Sahneli görünümlerde (binek_yakin,
    /// tug_gece, uyari_yamac, magara_patron, mesale_*) Extras kamerayı kendisi kurar; buradaki poz
    /// o zaman yalnız başlangıçtır (mesale_* için aranan meşaleye yakın nokta).
    /// </summary>
    public static readonly IReadOnlyList<View> Views = new View[]
    {
        // Ötüken Eteği — bozkır, yol kıyısındaki kurt ve yiğit.
        new("evvelia_gun", 1, new Vector3(120, 2.8f, 189), new Vector3(128, 1.1f, 181), 11f),
        new("evvelia_yagmur", 1, new Vector3(120, 2.8f, 189), new Vector3(128, 1.1f, 181), 11f),
        new("evvelia_sis", 1, new Vector3(120, 2.8f, 189), new Vector3(128, 1.1f, 181), 8f),
        new("agac_yakin", 1, new Vector3(176, 1.7f, 132), new Vector3(184, 3.5f, 140), 11f),
        new("orman_kiyi", 1, new Vector3(206, 4f, 214), new Vector3(236, 6f, 244), 17f),
        // Ak kampı (64,64).
        new("kamp_meydani", 1, new Vector3(50, 4.5f, 50), new Vector3(66, 1f, 66), 11f),
        new("levha_kamp", 1, new Vector3(52, 5f, 49), new Vector3(66, 1.5f, 63), 11f),
        new("sinif_bekleme", 1, new Vector3(67.5f, 1.5f, 83.5f), new Vector3(71.6f, 1f, 80), 11f),
        new("npc_bekleme", 1, new Vector3(72.4f, 1.6f, 75), new Vector3(72.4f, 1.1f, 80), 11f),
        new("yakin_yurt", 1, new Vector3(73, 1.8f, 84), new Vector3(73, 1f, 77.5f), 11f),
        new("yurt_gun", 1, new Vector3(79, 1.8f, 85), new Vector3(76, 1.2f, 80), 11f),
        new("yurt_gece", 1, new Vector3(79, 1.8f, 85), new Vector3(76, 1.2f, 80), 21.5f),
        new("tug_gece", 1, new Vector3(57, 1.8f, 71), new Vector3(64, 3.2f, 64), 22f),
        // Karakterler.
        new("yagmur_karakter", 1, new Vector3(105.6f, 1.6f, 105), new Vector3(105.6f, 1.1f, 100), 11f),
        new("karakter_kalabalik", 1, new Vector3(105.4f, 2.4f, 107.5f), new Vector3(105.4f, 1f, 98.5f), 11f),
        // Savaş.
        new("evvelia_savas", 1, new Vector3(119, 3.5f, 191), new Vector3(127.5f, 1f, 184), 17f),
        new("savas_yagmur", 1, new Vector3(119, 3.5f, 191), new Vector3(127.5f, 1f, 184), 15f),
        new("savas_ogle", 1, new Vector3(119, 3.5f, 191), new Vector3(127.5f, 1f, 184), 12f),
        new("savas_ogle_ters", 1, new Vector3(137, 3.5f, 177), new Vector3(126, 1f, 183), 12f),
        new("savas_gece", 1, new Vector3(119, 3.5f, 191), new Vector3(127.5f, 1f, 184), 22.5f),
        new("savas_yakin", 1, new Vector3(123.5f, 2.2f, 187.5f), new Vector3(127.5f, 1.1f, 183.5f), 12f),
        new("savas_kalabalik", 1, new Vector3(128, 5f, 196), new Vector3(128, 1f, 184), 16f),
        new("savas_ganimet", 1, new Vector3(121, 3.5f, 191), new Vector3(129.5f, 0.8f, 186), 14f),
        new("ganimet_gun", 1, new Vector3(126.6f, 3f, 175), new Vector3(126.6f, 0.8f, 184), 11f),
        new("ganimet_gece", 1, new Vector3(126.6f, 3f, 175), new Vector3(126.6f, 0.8f, 184), 22f),
        new("yetenek_seridi", 1, new Vector3(118.5f, 3.2f, 190), new Vector3(126.5f, 1.2f, 184), 11f),
        new("uyari_yamac", 1, new Vector3(229, 7.5f, 298), new Vector3(241, 0, 284), 16f),
        new("magara_patron", 1, new Vector3(156, 5.5f, 397), new Vector3(151.5f, 1.2f, 401.5f), 11f, new Vector3(150, 0, 401)),
        // Erlik'in Zindanı — duvar meşaleleri.
        new("mesale_yakin", 3, new Vector3(128, 1.7f, 130), new Vector3(128, 1.5f, 120), 22f),
        new("mesale_uzak", 3, new Vector3(128, 1.7f, 130), new Vector3(128, 1.5f, 120), 22f),
        // Erlik'in Eşiği.
        new("erlik_esigi", 2, new Vector3(128, 3f, 222), new Vector3(128, 1.5f, 206), 20f),
        // Bay Terek Yaylası.
        new("yayla", 4, new Vector3(122, 2.2f, 211), new Vector3(127, 1f, 200), 11f),
        new("yayla_patron", 4, new Vector3(124, 7f, 58), new Vector3(121, 4f, 32), 13f),
        // Last: its MountDriver moves whatever camera is current, and the freed world still runs
        // for the first frame of the next view, so a view after this one would lose its pose.
        new("binek_yakin", 1, new Vector3(150, 1.6f, 157), new Vector3(154, 1.3f, 150), 10f),
    };
}
