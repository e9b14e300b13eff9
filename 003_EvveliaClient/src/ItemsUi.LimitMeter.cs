using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

public partial class ItemsUi : CanvasLayer
{
    /// <summary>One column of equipment slots; with <paramref name="mountAfter"/> a divider
    /// separates the mount slot from the gear above it.</summary>
    private VBoxContainer SlotColumn(EquipSlot[] slots, bool mountAfter = false)
    {
        VBoxContainer box = new();
        box.AddThemeConstantOverride("separation", HudStyle.Px(10f));
        foreach (EquipSlot slot in slots)
        {
            // The divider goes before the mount slot, only when asked, and once for each mount
            // entry in the list.
            if (mountAfter && slot == EquipSlot.Mount)
            {
                HSeparator divider = new();
                divider.AddThemeConstantOverride("separation", 4);
                box.AddChild(divider);
            }
            box.AddChild(EquipSlotControl(slot));
        }
        return box;
    }

    /// <summary>Which item category the bag shows.</summary>
    public enum BagFilter { All, Gear, Consumable, Material, Quest }
}

public partial class LimitMeter : HBoxContainer
{
    readonly Label _label; readonly Control _bar; readonly Color _color;
    /// <summary>True while the remaining pull count is 0.</summary>
    bool _empty;
    readonly string _name;

    public LimitMeter() : this("", HudStyle.TextLight) { }
    /// <summary>Remaining fraction 0..1 of today's pull budget.</summary>
    float _ratio = 1f;

    /// <summary>A small label and bar showing how many of today's withdrawals are left;
    /// deposits are not limited.</summary>
    public LimitMeter(string name, Color color)
    {
        _name = name;
        _color = color;
        AddThemeConstantOverride("separation", 6);
        _label = HudStyle.Bold("", 11, color, 0);
        _label.VerticalAlignment = VerticalAlignment.Center;
        AddChild(_label);
        _bar = new Control { CustomMinimumSize = new Vector2(HudStyle.Px(90f), HudStyle.Px(9f)), SizeFlagsVertical = SizeFlags.ShrinkCenter, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _bar.Draw += DrawBar;
        AddChild(_bar);
    }

    public string Text => _label.Text;

    /// <summary>The bar's own draw: a well, the remaining share filled, a thin frame.</summary>
    void DrawBar()
    {
        var rect = new Rect2(Vector2.Zero, _bar.Size);
        _bar.DrawRect(rect, HudStyle.WellBg);
        if (_ratio > 0)
            _bar.DrawRect(new Rect2(1, 1, (rect.Size.X - 2) * _ratio, rect.Size.Y - 2), _color);
        _bar.DrawRect(rect, _empty ? HudStyle.Bad : HudStyle.BronzeDark, false, 1);
    }

    /// <summary><paramref name="left"/> or <paramref name="max"/> below 0 means there is no limit.</summary>
    public void Set(long left, long max, string suffix)
    {
        // Either count negative means no limit, so the bar shows full and the label is never
        // marked empty.
        if (left < 0 || max < 0)
        {
            _label.Text = _name + ": sınırsız";
            _ratio = 1; _empty = false;
        }
        else
        {
            // Only exactly zero left counts as used up; this picks the "bitti" text and the bad
            // colour below.
            _empty = left == 0;
            _label.Text = _empty ? $"{_name}: bitti (0/{max})" : $"{_name}: {left}/{max} kaldı{suffix}";
            // Zero max gives ratio 0 to avoid dividing by zero; left above max clamps to 1, e.g. 7
            // of 5 draws a full bar.
            _ratio = max == 0 ? 0 : Mathf.Clamp((float)left / max, 0f, 1f);
        }
        // Colour is set on every call so an earlier empty state does not leave the label in the
        // bad colour.
        _label.AddThemeColorOverride("font_color", _empty ? HudStyle.Bad : _color);
        TooltipText = "Bugün (günlük iş saatinde yenilenir) kalan çekme hakkı; koymak sınırsız.";
        // The bar draws itself from _ratio in DrawBar, so it must be redrawn after each change.
        _bar.QueueRedraw();
    }
}
