using Godot;

namespace Evvelia.Client;

/// <summary>
/// Pencere kabı: kenarlık kutusu ve çerçeve çizimi. İçindeki her metin düğümünün
/// yazı boyutunu tabana çeker.
/// </summary>
public partial class TrimWindow : PanelContainer
{
    /// <summary>
    /// Static, so only the first window to enter the tree subscribes; every later window shares
    /// that one NodeAdded handler for the whole scene tree.
    /// </summary>
    private static bool _hooked;

    /// <summary>Pencerenin altındaki her label/buton/giriş bu boyutun altına
    /// inmez; sonradan eklenen de.</summary>
    public const int MinFont = 13;
    public TrimWindow() => AddThemeStyleboxOverride("panel", HudStyle.WindowBox(12, 10));

    public override void _EnterTree()
    {
        if (_hooked) return;
        _hooked = true;
        GetTree().NodeAdded += n =>
        {
            // Only these four text control types are raised; any other node added anywhere in the
            // tree is ignored.
            if (n is not (Label or Button or LineEdit or RichTextLabel)) return;
            Raise(n);
            // Ölçümü bir kare ertele ki tema oturmuş olsun; boyut artarsa pencere
            // yeniden boyutlanır.
            Callable.From(() => { var w = Raise(n); if (w != null) WindowManager.Refit(w); }).CallDeferred();
        };
    }
    public override void _Ready() => RaiseAll(this);

    /// <summary>Bu düğümün altındaki her metin düğümü (recursive).</summary>
    private static void RaiseAll(Node n)
    {
        Raise(n);
        foreach (var c in n.GetChildren()) RaiseAll(c);
    }

    /// <summary>Bir pencerenin içindeki metin düğümünü MinFont tabanına çeker.
    /// Dönüş: boyutu yükseltilen düğümün ait olduğu pencere; değişiklik yoksa null.</summary>
    private static TrimWindow Raise(Node n)
    {
        // A deferred call may run after the node was freed or removed, so validity and tree
        // membership are checked before any theme lookup.
        if (n is not Control c || !IsInstanceValid(c) || !c.IsInsideTree()) return null;
        TrimWindow owner = null;
        for (var p = c.GetParent(); p != null; p = p.GetParent())
            if (p is TrimWindow w) { owner = w; break; }
        if (owner == null) return null;
        if (c is RichTextLabel rt)
        {
            // RichTextLabel keys its size as normal_font_size, not font_size, so it needs its own
            // branch.
            if (rt.GetThemeFontSize("normal_font_size") >= MinFont) return null;
            rt.AddThemeFontSizeOverride("normal_font_size", MinFont);
            return owner;
        }
        var ownSize = c.GetThemeFontSize("font_size");
        // A size of zero or less is left untouched; only a positive size below 13 is raised to 13.
        if (ownSize > 0 && ownSize < MinFont)
        {
            c.AddThemeFontSizeOverride("font_size", MinFont);
            return owner;
        }
        return null;
    }

    public override void _Draw()
    {
        HudStyle.DrawTrim(this, new Rect2(Vector2.Zero, Size), 9f);
    }
}
