using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// Görünüş malzemeleri: karakter/düşman/nesne üst katmanları (overlay), bitki rüzgârı ve
/// kaliteye göre son işlem. Gölgelendirici dosyası olmayan malzeme null döner; çağıranlar
/// null'da asıl görünümü korur.
/// </summary>
public static class Look
{
    /// <summary>Ağaç tacı: yaprak yüzeyinin merkezi ve fırtına / yayılım / esneklik payı.</summary>
    public sealed record Crown(Vector3 Center, float Storm, float Spread, float Flex);

    public const string FoliageShader = "res://shaders/foliage.gdshader";
    public const string CrownShader = "res://shaders/foliage_tac.gdshader";
    public const string RimShader = "res://shaders/rim.gdshader";
    public const string OutlineShader = "res://shaders/outline.gdshader";

    /// <summary>Üst katman: altındaki görüntünün parlaklığını sınırlar, bir tonla örter ve kenara
    /// ışık verir.</summary>
    private const string OverlayCode = """
        shader_type spatial;
        render_mode unshaded, blend_mix, depth_draw_never, cull_back, shadows_disabled;
        uniform sampler2D screen : hint_screen_texture, filter_linear_mipmap;
        uniform vec4 rim_color : source_color = vec4(1.0, 1.0, 1.0, 0.0);
        uniform float rim_power = 3.0;
        uniform vec4 shade : source_color = vec4(0.0);   // rgb ton, a miktar
        uniform float value_cap = 0.0;                   // 0: sınır yok
        void fragment() {
            vec3 base = texture(screen, SCREEN_UV).rgb;
            float v = max(base.r, max(base.g, base.b));
            if (value_cap > 0.0 && v > value_cap) base *= value_cap / v;
            base = mix(base, shade.rgb, shade.a);
            float rim = pow(1.0 - clamp(dot(NORMAL, VIEW), 0.0, 1.0), rim_power) * rim_color.a;
            ALBEDO = mix(base, rim_color.rgb, clamp(rim, 0.0, 1.0));
            ALPHA = 1.0;
        }
        """;

    private static Shader? _overlayShader;
    private static readonly Dictionary<string, ShaderMaterial?> Cache = new();
    private static readonly Dictionary<(string, ulong), ShaderMaterial?> WindCache = new();
    private static readonly Color FoeShade = new(0.07f, 0.05f, 0.1f);

    /// <summary>Modelin (ve altındaki) tüm örgülerine üst katmanı koyar; null kaldırır.
    /// "no_rim" işaretli örgüler (temas gölgesi gibi) atlanır.</summary>
    public static void SetOverlay(Node3D? root, ShaderMaterial? overlay)
    {
        if (root == null) return;
        var meshes = root.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>().ToList();
        if (root is MeshInstance3D self) meshes.Add(self);
        foreach (var mi in meshes)
            if (!mi.HasMeta("no_rim")) mi.MaterialOverlay = overlay;
    }

    private static ShaderMaterial Overlay(string key, Color rim, float rimPower, Color shade, float shadeAmount, float valueCap)
    {
        if (Cache.TryGetValue(key, out var hit) && hit != null) return hit;
        _overlayShader ??= new Shader { Code = OverlayCode };
        var m = new ShaderMaterial { Shader = _overlayShader, RenderPriority = 1 };
        m.SetShaderParameter("rim_color", rim);
        m.SetShaderParameter("rim_power", rimPower);
        m.SetShaderParameter("shade", shade with { A = shadeAmount });
        m.SetShaderParameter("value_cap", valueCap);
        Cache[key] = m;
        return m;
    }

    /// <summary>Karakter kenar ışığı: seçiliyken taraf renginde belirgin, değilse ince beyaz.</summary>
    public static ShaderMaterial CharacterOverlay(bool selected, bool hostile) => selected
        ? Overlay($"char_sel_{hostile}", (hostile ? HudStyle.MarkHostile : HudStyle.MarkFriendly) with { A = 0.85f }, 2f, Colors.Black, 0f, 0f)
        : Overlay("char", new Color(1f, 0.96f, 0.88f, 0.18f), 3.5f, Colors.Black, 0f, 0f);

    /// <summary>Düşman görünümü: koyu, serin bir ton, parlaklık sınırı ve kızıl bir kenar.</summary>
    public static ShaderMaterial HostileOverlay(float shade, float valueCap) =>
        Overlay($"foe_{shade:F3}_{valueCap:F3}", new Color(1f, 0.35f, 0.25f, 0.22f), 3f, FoeShade, shade, valueCap);

    /// <summary>Düşük maliyette düşman: yalnız ton ve parlaklık sınırı, kenar ışığı yok.</summary>
    public static ShaderMaterial LowFoeOverlay(string templateId)
    {
        float shade = LowShade(templateId), cap = ValueCap(templateId);
        return Overlay($"lowfoe_{shade:F3}_{cap:F3}", Colors.Black with { A = 0f }, 3f, FoeShade, shade, cap);
    }

    /// <summary>Hedeflenen düşman: rim ve dış çizgi gölgelendiricileri (dosyaları yoksa null);
    /// düşman tonu ve parlaklık sınırı korunur.</summary>
    public static ShaderMaterial? FoeSelectRim(float shade, float valueCap, Color color, float width)
    {
        string key = $"foesel_{shade:F3}_{valueCap:F3}_{color.ToHtml()}_{width:F2}";
        if (Cache.TryGetValue(key, out var hit)) return hit;
        if (!ResourceLoader.Exists(RimShader) || !ResourceLoader.Exists(OutlineShader)) return Cache[key] = null;
        var rim = new ShaderMaterial { Shader = GD.Load<Shader>(RimShader), RenderPriority = 1 };
        rim.SetShaderParameter("color", color);
        rim.SetShaderParameter("shade", FoeShade with { A = shade });
        rim.SetShaderParameter("value_cap", valueCap);
        var outline = new ShaderMaterial { Shader = GD.Load<Shader>(OutlineShader) };
        outline.SetShaderParameter("color", color);
        outline.SetShaderParameter("width_px", width);
        rim.NextPass = outline;
        return Cache[key] = rim;
    }

    /// <summary>Dünya nesnesi vurgusu: açıkken kehribar kenar, kapalıyken yok.</summary>
    public static ShaderMaterial? ObjectOverlay(bool on) =>
        on ? Overlay("object", HudStyle.MarkObject with { A = 0.9f }, 1.8f, Colors.Black, 0f, 0f) : null;

    /// <summary>Açık renkli (kar/kırağı) yaratıkların parlaklık sınırı; 0 sınır yok.</summary>
    public static float ValueCap(string templateId) => templateId switch
    {
        "kar_kurdu" => 0.55f,
        "kirag_ruhu" or "ayaz_ruhu" => 0.6f,
        "kara_ayaz" => 0.65f,
        _ => 0f,
    };

    /// <summary>Düşman kimlik tonu: zaten koyu olanlara az, açık renklilere çok.</summary>
    public static float IdentityShade(string templateId) => templateId switch
    {
        "kara_kurt" or "kara_yek" or "kara_kartal" or "kormos" => 0.1f,
        "kar_kurdu" or "kirag_ruhu" or "ayaz_ruhu" or "kara_ayaz" => 0.3f,
        "cor" => 0.12f,
        _ => 0.2f,
    };

    /// <summary>Düşük maliyette ton biraz koyu: gölgesiz sahnede düşman yine ayrılsın.</summary>
    public static float LowShade(string templateId) => Mathf.Min(1f, IdentityShade(templateId) * 1.25f);

    /// <summary>Bitki malzemesinden rüzgârla salınan malzeme (ağaç tacı varsa taç gölgelendiricisi);
    /// kaynak malzeme desteklenmiyorsa ya da gölgelendirici dosyası yoksa null.</summary>
    public static ShaderMaterial? Wind(Material? src, string key, float sway, float height, Color tint,
        float flutter, float speed, float frost = 0f, float snow = 0f, float top = 0f, Crown? crown = null)
    {
        if (src is not BaseMaterial3D b) return null;
        string path = crown != null ? CrownShader : FoliageShader;
        if (!ResourceLoader.Exists(path)) return null;
        if (crown == null && WindCache.TryGetValue((key, b.GetInstanceId()), out var hit)) return hit;
        var m = new ShaderMaterial { Shader = GD.Load<Shader>(path), ResourceName = b.ResourceName };
        m.SetShaderParameter("albedo", b.AlbedoColor * tint);
        m.SetShaderParameter("albedo_tex", b.AlbedoTexture);
        m.SetShaderParameter("alpha_scissor", b.Transparency == BaseMaterial3D.TransparencyEnum.AlphaScissor ? b.AlphaScissorThreshold : 0f);
        m.SetShaderParameter("sway", sway);
        m.SetShaderParameter("height", height);
        m.SetShaderParameter("flutter", flutter);
        m.SetShaderParameter("speed", speed);
        m.SetShaderParameter("frost", frost);
        m.SetShaderParameter("snow", snow);
        m.SetShaderParameter("top", top);
        if (crown != null)
        {
            m.SetShaderParameter("crown_center", crown.Center);
            m.SetShaderParameter("crown_storm", crown.Storm);
            m.SetShaderParameter("crown_spread", crown.Spread);
            m.SetShaderParameter("crown_flex", crown.Flex);
            return m;
        }
        return WindCache[(key, b.GetInstanceId())] = m;
    }

    /// <summary>Son işlem kaliteye göre: parıltı ortadan, ortam gölgesi ve hacimsel sis yüksekte.</summary>
    public static void ApplyQuality(Godot.Environment env, int quality)
    {
        env.GlowEnabled = quality >= 1;
        env.SsaoEnabled = quality >= 2;
        // Hacimsel sis yalnız kendisi için yoğunluk taşıyan ortamda açılır.
        env.VolumetricFogEnabled = quality >= 2 && env.HasMeta("vol_density");
    }
}
