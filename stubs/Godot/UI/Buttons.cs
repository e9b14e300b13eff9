// Stand-in for the Godot engine API (Godot 4 C#): BaseButton (toggle state, Toggled from the
// ButtonPressed setter, ButtonGroup exclusivity), Button, ButtonGroup, CheckBox, CheckButton,
// OptionButton (items kept in its PopupMenu) and MenuButton.
namespace Godot;

public partial class BaseButton : Control
{
    public enum ActionModeEnum : long { Press = 0, Release = 1 }

    public delegate void ToggledEventHandler(bool toggledOn);

    public event Action? Pressed;
    public event Action? ButtonUp;
    public event Action? ButtonDown;
    public event ToggledEventHandler? Toggled;

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "Pressed";
        public static readonly StringName Toggled = "Toggled";
        public static readonly StringName ButtonUp = "ButtonUp";
        public static readonly StringName ButtonDown = "ButtonDown";
    }

    public new class MethodName : Control.MethodName
    {
        public static readonly StringName SetPressedNoSignal = "SetPressedNoSignal";
    }

    bool _pressed, _disabled, _toggleMode;
    ButtonGroup? _group;

    public BaseButton() => FocusMode = FocusModeEnum.All;

    public bool Disabled
    {
        get => _disabled;
        set
        {
            if (_disabled == value) return;
            _disabled = value;
            if (value && !_toggleMode) _pressed = false;
            QueueRedraw();
        }
    }

    public bool ToggleMode
    {
        get => _toggleMode;
        set
        {
            // As Godot: leaving toggle mode releases the button first (emitting Toggled(false)).
            if (!value) SetPressed(false);
            _toggleMode = value;
        }
    }

    /// <summary>Only toggle buttons keep a pressed state. A change emits Toggled, and pressing one
    /// button of a ButtonGroup releases the others.</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set => SetPressed(value);
    }

    public ActionModeEnum ActionMode { get; set; } = ActionModeEnum.Release;
    public MouseButtonMask ButtonMask { get; set; } = MouseButtonMask.Left;

    public ButtonGroup? ButtonGroup
    {
        get => _group;
        set
        {
            _group?.Buttons.Remove(this);
            _group = value;
            if (_group != null && !_group.Buttons.Contains(this)) _group.Buttons.Add(this);
            QueueRedraw();
        }
    }

    public virtual void _Pressed() { }
    public virtual void _Toggled(bool toggledOn) { }

    void SetPressed(bool pressed)
    {
        bool prev = _pressed;
        SetPressedNoSignal(pressed);
        if (_pressed == prev) return;
        if (pressed) UnpressGroup();
        if (_toggleMode) RaiseToggled(_pressed);
    }

    public void SetPressedNoSignal(bool pressed)
    {
        if (!_toggleMode || _pressed == pressed) return;
        _pressed = pressed;
        QueueRedraw();
    }

    void UnpressGroup()
    {
        if (_group == null) return;
        if (_toggleMode && !_group.AllowUnpress) _pressed = true;
        foreach (var b in _group.Buttons.ToArray())
            if (b != this && !b.Freed) b.SetPressed(false);
    }

    void RaiseToggled(bool on)
    {
        _Toggled(on);
        EmitSignal(nameof(Toggled), on);
    }

    /// <summary>What a click does (Godot's on_action_event): a toggle button flips (respecting its
    /// group), then Pressed is emitted.</summary>
    private protected virtual void Activate()
    {
        if (_disabled) return;
        if (_toggleMode)
        {
            _pressed = !_pressed;
            UnpressGroup();
            if (_group != null) _group.EmitSignal(nameof(ButtonGroup.Pressed), this);
            RaiseToggled(_pressed);
        }
        _Pressed();
        EmitSignal(nameof(Pressed));
    }

    /// <summary>The focused button reacts to Enter and Space (Godot's ui_accept), on press or on
    /// release depending on ActionMode.</summary>
    private protected override void GuiInputNative(InputEvent @event)
    {
        // Only these keys are handled. Mouse events are ignored, whereas Godot presses the button
        // with the mouse buttons in ButtonMask. Also, ButtonDown and ButtonUp are emitted here
        // even while Disabled, whereas Godot's gui_input returns at once for a disabled button.
        if (@event is not InputEventKey k || k.Echo) return;
        if (k.Keycode is not (Key.Enter or Key.KpEnter or Key.Space)) return;
        if (k.Pressed) EmitSignal(nameof(ButtonDown)); else EmitSignal(nameof(ButtonUp));
        if (k.Pressed == (ActionMode == ActionModeEnum.Press)) Activate();
        AcceptEvent();
    }
}

public partial class ButtonGroup : Resource
{
    public delegate void PressedEventHandler(BaseButton button);

    public event PressedEventHandler? Pressed;

    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName Pressed = "Pressed";
    }

    internal readonly List<BaseButton> Buttons = new();

    public bool AllowUnpress { get; set; }

    public Godot.Collections.Array<BaseButton> GetButtons() => new(Buttons.Where(b => !b.Freed));
}

public partial class Button : BaseButton
{
    string _text = "";
    Texture2D? _icon;
    bool _clipText, _expandIcon;
    TextServer.OverrunBehavior _overrun;
    TextServer.AutowrapMode _autowrap;

    public string Text
    {
        get => _text;
        set
        {
            value ??= "";
            if (_text == value) return;
            _text = value;
            UpdateMinimumSize();
            QueueRedraw();
        }
    }

    public Texture2D? Icon
    {
        get => _icon;
        set { if (_icon == value) return; _icon = value; UpdateMinimumSize(); QueueRedraw(); }
    }

    public bool Flat { get; set; }
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public HorizontalAlignment IconAlignment { get; set; } = HorizontalAlignment.Left;
    public VerticalAlignment VerticalIconAlignment { get; set; } = VerticalAlignment.Center;
    public new Control.TextDirection TextDirection { get; set; }

    public bool ClipText
    {
        get => _clipText;
        set { _clipText = value; UpdateMinimumSize(); }
    }

    public bool ExpandIcon
    {
        get => _expandIcon;
        set { _expandIcon = value; UpdateMinimumSize(); }
    }

    public TextServer.OverrunBehavior TextOverrunBehavior
    {
        get => _overrun;
        set { _overrun = value; UpdateMinimumSize(); }
    }

    public TextServer.AutowrapMode AutowrapMode
    {
        get => _autowrap;
        set { _autowrap = value; UpdateMinimumSize(); }
    }

    /// <summary>The largest of the state styleboxes' minimum sizes.</summary>
    private protected Vector2 LargestStyleboxSize()
    {
        var s = Vector2.Zero;
        foreach (var name in new[] { "normal", "hover", "pressed", "disabled" })
            s = UiMath.Max(s, GetThemeStylebox(name).GetMinimumSize());
        return s;
    }

    /// <summary>Godot's Button::get_minimum_size_for_text_and_icon: the text's size (no width when
    /// clipped, trimmed or wrapping), the icon beside it, at least one font line high, plus the
    /// largest stylebox.</summary>
    private protected Vector2 MinimumSizeFor(string text, Texture2D? icon)
    {
        var font = GetThemeFont("font");
        int fs = GetThemeFontSize("font_size");
        var min = text.Length > 0 ? font.GetStringSize(text, HorizontalAlignment.Left, -1, fs) : Vector2.Zero;
        if (_clipText || _overrun != TextServer.OverrunBehavior.NoTrimming || _autowrap != TextServer.AutowrapMode.Off) min.X = 0;
        if (!_expandIcon && icon != null)
        {
            var iconSize = new Vector2(icon.GetWidth(), icon.GetHeight());
            int maxW = GetThemeConstant("icon_max_width");
            if (maxW > 0 && iconSize.X > maxW) iconSize = new Vector2(maxW, iconSize.Y * maxW / iconSize.X);
            if (VerticalIconAlignment == VerticalAlignment.Center) min.Y = Math.Max(min.Y, iconSize.Y);
            else min.Y += iconSize.Y;
            if (IconAlignment != HorizontalAlignment.Center)
            {
                min.X += iconSize.X;
                if (text.Length > 0) min.X += Math.Max(0, GetThemeConstant("h_separation"));
            }
            else min.X = Math.Max(min.X, iconSize.X);
        }
        if (text.Length > 0 || icon == null) min.Y = Math.Max(min.Y, font.GetHeight(fs));
        return LargestStyleboxSize() + min;
    }

    private protected override Vector2 BuiltinMinimumSize() => MinimumSizeFor(_text, _icon);
}

public partial class CheckBox : Button
{
    public CheckBox()
    {
        ToggleMode = true;
        Alignment = HorizontalAlignment.Left;
    }

    private protected virtual Vector2 CheckIconSize()
    {
        var icon = GetThemeIcon("unchecked");
        return icon != null ? new Vector2(icon.GetWidth(), icon.GetHeight()) : new Vector2(16, 16);
    }

    /// <summary>The button's size with the check icon beside the text.</summary>
    private protected override Vector2 BuiltinMinimumSize()
    {
        var min = base.BuiltinMinimumSize();
        var tex = CheckIconSize();
        var padding = LargestStyleboxSize();
        var content = min - padding;
        if (content.X > 0 && tex.X > 0) content.X += Math.Max(0, GetThemeConstant("h_separation"));
        content.X += tex.X;
        content.Y = Math.Max(content.Y, tex.Y);
        return content + padding;
    }
}

public partial class CheckButton : CheckBox
{
    private protected override Vector2 CheckIconSize()
    {
        var icon = GetThemeIcon("unchecked");
        return icon != null ? new Vector2(icon.GetWidth(), icon.GetHeight()) : new Vector2(38, 22);
    }
}

public partial class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);

    public event ItemSelectedEventHandler? ItemSelected;

    public new class SignalName : Button.SignalName
    {
        public static readonly StringName ItemSelected = "ItemSelected";
    }

    readonly PopupMenu _popup = new() { Name = "PopupMenu" };
    int _current = -1;
    bool _fitToLongest = true;

    public OptionButton()
    {
        Alignment = HorizontalAlignment.Left;
        ActionMode = ActionModeEnum.Press;
        _popup.IndexPressed += i => Select((int)i, emit: true);
        AddChild(_popup, false, InternalMode.Front);
    }

    public bool FitToLongestItem
    {
        get => _fitToLongest;
        set { _fitToLongest = value; UpdateMinimumSize(); }
    }

    public bool AllowReselect { get; set; }

    public int Selected
    {
        get => _current;
        set
        {
            if (value < -1 || value >= _popup.ItemCount) return;
            Select(value, emit: false);
        }
    }

    public int ItemCount
    {
        get => _popup.ItemCount;
        set
        {
            _popup.ItemCount = value;
            if (_current >= value) Select(-1, false);
            UpdateMinimumSize();
        }
    }

    public PopupMenu GetPopup() => _popup;
    /// <summary>
    /// Opens the popup with no rectangle. Godot's show_popup places it just below the button, at
    /// least as wide as the button.
    /// </summary>
    public void ShowPopup() => _popup.Popup();

    public void AddItem(string label, int id = -1)
    {
        bool firstSelectable = !HasSelectableItems();
        _popup.AddRadioCheckItem(label, id);
        if (firstSelectable) Select(ItemCount - 1);
        UpdateMinimumSize();
    }

    public void AddSeparator(string text = "") => _popup.AddSeparator(text);

    public void Clear()
    {
        _popup.Clear();
        Text = "";
        Icon = null;
        _current = -1;
        UpdateMinimumSize();
    }

    public void RemoveItem(int idx)
    {
        if (idx < 0 || idx >= ItemCount) return;
        _popup.RemoveItem(idx);
        if (_current == idx) Select(-1);
        else if (_current > idx) _current--;
        UpdateMinimumSize();
    }

    public void Select(int idx) => Select(idx, emit: false);

    void Select(int idx, bool emit)
    {
        if (idx == _current && idx != -1 && !(emit && AllowReselect)) return;
        if (idx == -1)
        {
            Text = "";
            Icon = null;
            _current = -1;
            return;
        }
        if (idx < 0 || idx >= ItemCount) return;
        for (int i = 0; i < ItemCount; i++) _popup.SetItemChecked(i, i == idx);
        _current = idx;
        Text = _popup.GetItemText(idx);
        Icon = _popup.GetItemIcon(idx);
        // Emits only while the button is inside the tree. Godot's OptionButton emits item_selected
        // for a user selection whether or not it is in the tree.
        if (emit && IsInsideTree()) EmitSignal(nameof(ItemSelected), (long)idx);
    }

    public string GetItemText(int idx) => _popup.GetItemText(idx);
    public void SetItemText(int idx, string text)
    {
        _popup.SetItemText(idx, text);
        if (idx == _current) Text = text;
        UpdateMinimumSize();
    }
    public int GetItemId(int idx) => _popup.GetItemId(idx);
    public int GetItemIndex(int id) => _popup.GetItemIndex(id);
    public Texture2D? GetItemIcon(int idx) => _popup.GetItemIcon(idx);
    public void SetItemIcon(int idx, Texture2D texture)
    {
        _popup.SetItemIcon(idx, texture);
        if (idx == _current) Icon = texture;
    }
    public Variant GetItemMetadata(int idx) => _popup.GetItemMetadata(idx);
    public void SetItemMetadata(int idx, Variant metadata) => _popup.SetItemMetadata(idx, metadata);
    public bool IsItemDisabled(int idx) => _popup.IsItemDisabled(idx);
    public void SetItemDisabled(int idx, bool disabled) => _popup.SetItemDisabled(idx, disabled);
    public bool IsItemSeparator(int idx) => _popup.IsItemSeparator(idx);

    public bool HasSelectableItems()
    {
        for (int i = 0; i < ItemCount; i++)
            if (!_popup.IsItemDisabled(i) && !_popup.IsItemSeparator(i)) return true;
        return false;
    }

    /// <summary>Sized for the longest item (when FitToLongestItem) plus the arrow.</summary>
    private protected override Vector2 BuiltinMinimumSize()
    {
        Vector2 min;
        if (_fitToLongest)
        {
            min = MinimumSizeFor("", null);
            for (int i = 0; i < ItemCount; i++)
                min = UiMath.Max(min, MinimumSizeFor(_popup.GetItemText(i), _popup.GetItemIcon(i)));
        }
        else min = base.BuiltinMinimumSize();
        var arrow = GetThemeIcon("arrow");
        var arrowSize = arrow != null ? new Vector2(arrow.GetWidth(), arrow.GetHeight()) : new Vector2(16, 16);
        var padding = LargestStyleboxSize();
        var content = min - padding;
        content.X += arrowSize.X + Math.Max(0, GetThemeConstant("h_separation"));
        content.Y = Math.Max(content.Y, arrowSize.Y);
        return content + padding;
    }

    private protected override void Activate()
    {
        base.Activate();
        ShowPopup();
    }
}

public partial class MenuButton : Button
{
    public event Action? AboutToPopup;

    public new class SignalName : Button.SignalName
    {
        public static readonly StringName AboutToPopup = "AboutToPopup";
    }

    readonly PopupMenu _popup = new() { Name = "PopupMenu" };

    public MenuButton()
    {
        Flat = true;
        ToggleMode = true;
        FocusMode = FocusModeEnum.None;
        ActionMode = ActionModeEnum.Press;
        AddChild(_popup, false, InternalMode.Front);
    }

    public int ItemCount
    {
        get => _popup.ItemCount;
        set => _popup.ItemCount = value;
    }

    public PopupMenu GetPopup() => _popup;

    public void ShowPopup()
    {
        EmitSignal(nameof(AboutToPopup));
        var r = GetGlobalRect();
        _popup.Popup(new Rect2I((int)r.Position.X, (int)(r.Position.Y + r.Size.Y), 0, 0));
    }

    private protected override void Activate()
    {
        base.Activate();
        ShowPopup();
    }
}
