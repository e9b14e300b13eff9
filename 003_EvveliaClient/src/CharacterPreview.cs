using System;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using Side = Evvelia.Shared.Side;

namespace Evvelia.Client;

/// <summary>
/// Karakter önizlemesi (karakter seçimi ve karakter penceresi): sınıfın, boy birliğinin ve
/// bedenin Avatar'ı, kendi 3B dünyası olan bir alt görünümde (SubViewport), ışık ve kamerayla.
/// Görünüm bu denetimi doldurur.
/// </summary>
public partial class CharacterPreview : Control
{
    private const string BackgroundPath = "res://assets/ui/preview_bg.png";
    /// <summary>Render layer the figure's floating labels are moved to, which the preview camera leaves out.</summary>
    private const uint PlateLayer = 1u << 19;
    private static Texture2D? _background;
    private static bool _backgroundTried;

    /// <summary>The illustration behind the character-select preview; null when the art is missing.</summary>
    public static Texture2D? BackgroundTexture
    {
        get
        {
            if (!_backgroundTried)
            {
                _backgroundTried = true;
                _background = ResourceLoader.Exists(BackgroundPath) ? GD.Load<Texture2D>(BackgroundPath) : null;
            }
            return _background;
        }
    }

    /// <summary>Draws a backdrop in the class colour behind the figure (the character window has no illustration).</summary>
    public bool ClassBackdrop { get; set; }

    /// <summary>Weapon and armour pieces on the figure now (0 before a figure is shown).</summary>
    public int GearPieces => _avatar?.GearPieces ?? 0;
    public int ArmorPieces => _avatar?.ArmorPieces ?? 0;

    private SubViewport _view = null!;
    private Node3D _stage = null!;
    private Avatar? _avatar;
    private (CharacterClass Class, Side Side, byte Body)? _shown;
    private (ItemRarity? Main, ItemRarity? Off) _gear;
    private ArmorLook? _armor;
    private string? _path;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Its own World3D keeps the figure, light and camera out of the game world; the clear
        // background lets this control's backdrop show through.
        var holder = new SubViewportContainer { Name = "OnizlemeGorunumu", Stretch = true, MouseFilter = MouseFilterEnum.Ignore };
        holder.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(holder);
        _view = new SubViewport { TransparentBg = true, GuiDisableInput = true, World3D = new World3D() };
        holder.AddChild(_view);
        _stage = new Node3D { Name = "Sahne" };
        _view.AddChild(_stage);
        _stage.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.ClearColor,
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color("8a8478"),
                AmbientLightEnergy = 0.6f,
            },
        });
        _stage.AddChild(new DirectionalLight3D
        {
            Name = "AnaIsik",
            LightEnergy = 1.3f,
            LightColor = new Color("fff1da"),
            RotationDegrees = new Vector3(-35f, 30f, 0f),
        });
        _stage.AddChild(new DirectionalLight3D
        {
            Name = "ArkaIsik",
            LightEnergy = 0.5f,
            LightColor = new Color("b9c8ff"),
            RotationDegrees = new Vector3(-20f, 160f, 0f),
        });
        // A 1.8 m figure fills about three quarters of a 30° view from 4.6 m.
        var camera = new Camera3D { Name = "Kamera", Fov = 30f, Near = 0.1f, Far = 50f, CullMask = 0xFFFFF & ~PlateLayer };
        _stage.AddChild(camera);
        camera.Position = new Vector3(0f, 1.05f, 4.6f);
        camera.LookAt(new Vector3(0f, 0.9f, 0f));
        camera.MakeCurrent();
        // A Show that came before the control entered the tree builds its figure now.
        if (_shown is { } s)
        {
            Show(s.Class, s.Side, s.Body);
        }
    }

    /// <summary>Shows a figure of this class, side and body; the same one again keeps the figure.</summary>
    public void Show(CharacterClass cls, Side side, byte bodyType)
    {
        if (_avatar != null && _shown == (cls, side, bodyType))
        {
            return;
        }
        _shown = (cls, side, bodyType);
        QueueRedraw();
        // Before _Ready there is no stage yet; _Ready builds the figure.
        if (_stage == null)
        {
            return;
        }
        _avatar?.QueueFree();
        _avatar = Avatar.CreateLocal(0, new CharacterSummary(0, "", side, cls, 1, 0), bodyType);
        // Turned a little off the camera so the figure reads in three quarters.
        _avatar.Rotation = new Vector3(0f, Mathf.Pi - 0.35f, 0f);
        _stage.AddChild(_avatar);
        _avatar.HideBar();
        // The name plate comes back every frame; on its own layer the camera does not see it.
        foreach (var label in _avatar.FindChildren("*", "Label3D", true, false))
        {
            ((Label3D)label).Layers = PlateLayer;
        }
        Dress();
    }

    /// <summary>Armour look (and the path that styles it); kept for the next figure too.</summary>
    public void SetArmor(ArmorLook look, string? pathId = null)
    {
        _armor = look;
        _path = pathId;
        Dress();
    }

    /// <summary>Weapon rarities in hand; a missing offhand takes the main one's, and none is Common.</summary>
    public void SetGear(ItemRarity? main = null, ItemRarity? off = null)
    {
        _gear = (main, off);
        Dress();
    }

    private void Dress()
    {
        if (_avatar == null)
        {
            return;
        }
        _avatar.ForceGear(_gear.Main ?? ItemRarity.Common, _gear.Off ?? _gear.Main ?? ItemRarity.Common);
        if (_armor is { } look)
        {
            _avatar.SetPath(_path);
            _avatar.SetArmor(look);
        }
    }

    public override void _Draw()
    {
        if (!ClassBackdrop || _shown is not { } s)
        {
            return;
        }
        // Dark class-toned ground with a soft halo where the figure stands.
        var tone = SocialUi.ClassColor(s.Class);
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(tone.Darkened(0.82f), 1f));
        var centre = new Vector2(Size.X / 2f, Size.Y * 0.48f);
        var radius = Mathf.Min(Size.X, Size.Y) * 0.45f;
        for (var i = 4; i >= 1; i--)
        {
            DrawCircle(centre, radius * i / 4f, new Color(tone, 0.05f));
        }
    }
}
