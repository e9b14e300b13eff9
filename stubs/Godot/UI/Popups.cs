// Stand-in for the Godot engine API (Godot 4 C#): the popup windows: Popup, PopupPanel, PopupMenu
// (items, IdPressed/IndexPressed), AcceptDialog (message, OK button, Confirmed/Canceled, content
// laid out above the button row) and ConfirmationDialog. They start hidden, as in Godot.
namespace Godot;

public partial class Popup : Window
{
    public event Action? PopupHide;

    public new class SignalName : Window.SignalName
    {
        public static readonly StringName PopupHide = "PopupHide";
    }

    public Popup()
    {
        Visible = false;
        Size = Vector2I.Zero;
        Transient = true;
        Borderless = true;
        Unresizable = true;
        PopupWindow = true;
        WrapControls = true;
        VisibilityChanged += () =>
        {
            if (!Visible) EmitSignal(nameof(PopupHide));
        };
    }

    /// <summary>Theme lookup for the window's own items (its theme, then its owners').</summary>
    private protected T WindowThemeItem<T>(string[] types, Func<Theme, string, bool> has, Func<Theme, string, T> get, Func<T> fallback)
    {
        foreach (var th in ThemeLookup.Owners(this))
            foreach (var type in types)
                if (has(th, type)) return get(th, type);
        return fallback();
    }
}

public partial class PopupPanel : Popup, IWrapControls
{
    bool _pending;

    public PopupPanel()
    {
        AboutToPopup += LayoutNow;
        SizeChanged += LayoutChildren;
    }

    StyleBox Panel() => WindowThemeItem(new[] { "PopupPanel", "Popup", "Window" }, (t, ty) => t.HasStylebox("panel", ty),
        (t, ty) => t.GetStylebox("panel", ty), () => ThemeDB.FallbackStylebox);

    public void ChildControlsChanged()
    {
        if (_pending) return;
        _pending = true;
        MessageQueue.Push(LayoutNow);
    }

    void LayoutNow()
    {
        _pending = false;
        if (Freed) return;
        var min = Panel().GetMinimumSize();
        var content = Vector2.Zero;
        foreach (var c in ChildList.OfType<Control>()) content = UiMath.Max(content, c.GetCombinedMinimumSize());
        var want = content + min;
        Size = new Vector2I(Math.Max(Size.X, (int)MathF.Ceiling(want.X)), Math.Max(Size.Y, (int)MathF.Ceiling(want.Y)));
        LayoutChildren();
    }

    void LayoutChildren()
    {
        var style = Panel();
        var rect = new Rect2(style.GetOffset(), new Vector2(Size.X, Size.Y) - style.GetMinimumSize());
        foreach (var c in ChildList.OfType<Control>().Where(c => !c.TopLevel)) c.SetRect(rect);
    }

    private protected override void OnChildAdded(Node child)
    {
        base.OnChildAdded(child);
        if (child is Control) ChildControlsChanged();
    }
}

public partial class PopupMenu : Popup
{
    public delegate void IdPressedEventHandler(long id);
    public delegate void IndexPressedEventHandler(long index);

    public event IdPressedEventHandler? IdPressed;
    public event IndexPressedEventHandler? IndexPressed;
    public event Action? MenuChanged;

    public new class SignalName : Popup.SignalName
    {
        public static readonly StringName IdPressed = "IdPressed";
        public static readonly StringName IndexPressed = "IndexPressed";
        public static readonly StringName MenuChanged = "MenuChanged";
    }

    sealed class Item
    {
        public string Text = "";
        public Texture2D? Icon;
        public int Id;
        public bool Disabled, Separator, Checkable, RadioCheckable, Checked;
        public Variant Metadata;
        public string Tooltip = "";
    }

    readonly List<Item> _items = new();

    public PopupMenu()
    {
        AboutToPopup += FitToItems;
    }

    public bool HideOnItemSelection { get; set; } = true;
    public bool HideOnCheckableItemSelection { get; set; } = true;

    public int ItemCount
    {
        get => _items.Count;
        set
        {
            while (_items.Count > value) _items.RemoveAt(_items.Count - 1);
            while (_items.Count < value) _items.Add(new Item { Id = _items.Count });
            Changed();
        }
    }

    void Add(Item item, int id)
    {
        item.Id = id == -1 ? _items.Count : id;
        _items.Add(item);
        Changed();
    }

    void Changed() => EmitSignal(nameof(MenuChanged));

    /// <summary>
    /// The accel argument is ignored here, in AddItem and in AddRadioCheckItem alike, so no
    /// shortcut is stored or shown. Godot keeps it as the item's accelerator.
    /// </summary>
    public void AddItem(string label, int id = -1, Key accel = Key.None) => Add(new Item { Text = label ?? "" }, id);
    public void AddRadioCheckItem(string label, int id = -1, Key accel = Key.None) =>
        Add(new Item { Text = label ?? "", Checkable = true, RadioCheckable = true }, id);
    public void AddSeparator(string label = "", int id = -1) => Add(new Item { Text = label ?? "", Separator = true }, id);

    public void RemoveItem(int index)
    {
        if (At(index) == null) return;
        _items.RemoveAt(index);
        Changed();
    }

    public void Clear(bool freeSubmenus = false)
    {
        // freeSubmenus is ignored here, since these items hold no submenus. In Godot, Clear(true)
        // also frees the submenu nodes.
        _items.Clear();
        Changed();
    }

    Item? At(int i) => i >= 0 && i < _items.Count ? _items[i] : null;

    public string GetItemText(int index) => At(index)?.Text ?? "";
    public void SetItemText(int index, string text) { if (At(index) is { } it) { it.Text = text ?? ""; Changed(); } }
    public int GetItemId(int index) => At(index)?.Id ?? 0;
    public int GetItemIndex(int id) => _items.FindIndex(i => i.Id == id);
    public Texture2D? GetItemIcon(int index) => At(index)?.Icon;
    /// <summary>
    /// Icon, disabled and checked changes emit no MenuChanged here. Godot's item setters emit it
    /// for these too. Here only text edits, adding, removing and resizing the list emit it.
    /// </summary>
    public void SetItemIcon(int index, Texture2D icon) { if (At(index) is { } it) it.Icon = icon; }
    public bool IsItemDisabled(int index) => At(index)?.Disabled == true;
    public void SetItemDisabled(int index, bool disabled) { if (At(index) is { } it) it.Disabled = disabled; }
    public void SetItemChecked(int index, bool @checked) { if (At(index) is { } it) it.Checked = @checked; }
    public bool IsItemSeparator(int index) => At(index)?.Separator == true;
    public Variant GetItemMetadata(int index) => At(index)?.Metadata ?? default;
    public void SetItemMetadata(int index, Variant metadata) { if (At(index) is { } it) it.Metadata = metadata; }

    /// <summary>What choosing an item does (Godot's activate_item): the menu hides unless told not
    /// to for that kind of item, then IdPressed and IndexPressed are emitted.</summary>
    internal void ActivateItem(int index)
    {
        if (At(index) is not { } it || it.Separator || it.Disabled) return;
        bool hide = it.Checkable ? HideOnCheckableItemSelection : HideOnItemSelection;
        if (hide) Hide();
        EmitSignal(nameof(IdPressed), (long)(it.Id >= 0 ? it.Id : index));
        EmitSignal(nameof(IndexPressed), (long)index);
    }

    /// <summary>On popup the menu grows to hold its items: the widest text, one font line plus the
    /// item separation per item, inside the panel stylebox.</summary>
    void FitToItems()
    {
        var panel = WindowThemeItem(new[] { "PopupMenu", "Popup", "Window" }, (t, ty) => t.HasStylebox("panel", ty),
            (t, ty) => t.GetStylebox("panel", ty), () => ThemeDB.FallbackStylebox);
        var font = WindowThemeItem(new[] { "PopupMenu", "Popup", "Window" }, (t, ty) => t.HasFont("font", ty),
            (t, ty) => t.GetFont("font", ty), () => ThemeDB.FallbackFont);
        int fs = WindowThemeItem(new[] { "PopupMenu", "Popup", "Window" }, (t, ty) => t.HasFontSize("font_size", ty),
            (t, ty) => t.GetFontSize("font_size", ty), () => ThemeDB.FallbackFontSize);
        int vsep = WindowThemeItem(new[] { "PopupMenu" }, (t, ty) => t.HasConstant("v_separation", ty),
            (t, ty) => t.GetConstant("v_separation", ty), () => 4);
        float w = 0, h = 0;
        foreach (var it in _items)
        {
            // A fixed 20 pixels is added for a check mark or icon, and no accelerator text is
            // measured. Godot takes those widths from the theme's check icons and from the item's
            // own icon, so the fitted size here is rougher.
            w = Math.Max(w, font.LineWidth(it.Text, fs) + (it.Checkable || it.Icon != null ? 20 : 0));
            h += it.Separator && it.Text.Length == 0 ? vsep : font.GetHeight(fs) + vsep;
        }
        var want = new Vector2(w, h) + panel.GetMinimumSize();
        Size = new Vector2I(Math.Max(Size.X, (int)MathF.Ceiling(want.X)), Math.Max(Size.Y, (int)MathF.Ceiling(want.Y)));
    }
}

public partial class AcceptDialog : Window, IWrapControls
{
    public delegate void CustomActionEventHandler(StringName action);

    public event Action? Confirmed;
    public event Action? Canceled;
    public event CustomActionEventHandler? CustomAction;

    public new class SignalName : Window.SignalName
    {
        public static readonly StringName Confirmed = "Confirmed";
        public static readonly StringName Canceled = "Canceled";
        public static readonly StringName CustomAction = "CustomAction";
    }

    readonly Label _label = new() { Name = "Label" };
    readonly HBoxContainer _buttons = new() { Name = "Buttons", Alignment = BoxContainer.AlignmentMode.Center };
    readonly Button _ok = new() { Name = "OkButton", Text = "OK" };
    bool _pending;

    public AcceptDialog()
    {
        Visible = false;
        Size = new Vector2I(100, 100);
        Title = "Alert!";
        Transient = true;
        Exclusive = true;
        WrapControls = true;
        AddChild(_label, false, InternalMode.Front);
        _buttons.AddChild(_ok);
        AddChild(_buttons, false, InternalMode.Back);
        _ok.Pressed += OkPressed;
        CloseRequested += CancelPressed;
        AboutToPopup += LayoutNow;
        SizeChanged += LayoutChildren;
    }

    public string DialogText
    {
        get => _label.Text;
        set { _label.Text = value; ChildControlsChanged(); }
    }

    public string OkButtonText
    {
        get => _ok.Text;
        set => _ok.Text = value;
    }

    public bool DialogHideOnOk { get; set; } = true;

    public bool DialogAutowrap
    {
        get => _label.AutowrapMode != TextServer.AutowrapMode.Off;
        set => _label.AutowrapMode = value ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
    }

    public Button GetOkButton() => _ok;

    /// <summary>A button in the row: on the right of the others or at the left end; when pressed it
    /// emits CustomAction with <paramref name="action"/> (if any).</summary>
    public Button AddButton(string text, bool right = false, string action = "")
    {
        var b = new Button { Text = text };
        _buttons.AddChild(b);
        if (!right) _buttons.MoveChild(b, 0);
        if (action.Length > 0) b.Pressed += () => EmitSignal(nameof(CustomAction), new StringName(action));
        ChildControlsChanged();
        return b;
    }

    public Button AddCancelButton(string name)
    {
        var b = AddButton(name, false);
        b.Pressed += CancelPressed;
        return b;
    }

    void OkPressed()
    {
        if (DialogHideOnOk) Hide();
        EmitSignal(nameof(Confirmed));
    }

    void CancelPressed()
    {
        MessageQueue.Push(() =>
        {
            if (!Freed) Hide();
        });
        EmitSignal(nameof(Canceled));
    }

    private protected T DialogThemeItem<T>(Func<Theme, string, bool> has, Func<Theme, string, T> get, Func<T> fallback)
    {
        var types = new List<string>();
        ThemeLookupTypes(GetType(), types);
        foreach (var th in ThemeLookup.Owners(this))
            foreach (var type in types)
                if (has(th, type)) return get(th, type);
        return fallback();
    }

    static void ThemeLookupTypes(Type t, List<string> list)
    {
        for (Type? x = t; x != null && typeof(Window).IsAssignableFrom(x); x = x.BaseType)
            if (x.Assembly == typeof(Window).Assembly && !list.Contains(x.Name)) list.Add(x.Name);
    }

    StyleBox Panel() => DialogThemeItem((t, ty) => t.HasStylebox("panel", ty), (t, ty) => t.GetStylebox("panel", ty), () => ThemeDB.FallbackStylebox);
    int ButtonsSeparation() => DialogThemeItem((t, ty) => t.HasConstant("buttons_separation", ty), (t, ty) => t.GetConstant("buttons_separation", ty), () => 10);

    IEnumerable<Control> Content() => ChildList.OfType<Control>().Where(c => c != _buttons && !c.TopLevel);

    /// <summary>Godot's AcceptDialog contents size: the largest content control inside the panel
    /// margins, with the button row and its separation below.</summary>
    Vector2 ContentsMinimumSize()
    {
        var content = Vector2.Zero;
        foreach (var c in Content()) content = UiMath.Max(content, c.GetCombinedMinimumSize());
        content += Panel().GetMinimumSize();
        var buttons = _buttons.GetCombinedMinimumSize();
        return new Vector2(Math.Max(buttons.X, content.X), content.Y + buttons.Y + ButtonsSeparation());
    }

    public void ChildControlsChanged()
    {
        if (_pending) return;
        _pending = true;
        MessageQueue.Push(LayoutNow);
    }

    /// <summary>The window grows (never shrinks) to its contents, then lays them out.</summary>
    void LayoutNow()
    {
        _pending = false;
        if (Freed) return;
        var want = ContentsMinimumSize();
        Size = new Vector2I(Math.Max(Size.X, (int)MathF.Ceiling(want.X)), Math.Max(Size.Y, (int)MathF.Ceiling(want.Y)));
        LayoutChildren();
    }

    void LayoutChildren()
    {
        var style = Panel();
        var size = new Vector2(Size.X, Size.Y);
        var buttons = _buttons.GetCombinedMinimumSize();
        var pos = style.GetOffset();
        var csize = new Vector2(size.X - style.GetMinimumSize().X, size.Y - style.GetMinimumSize().Y - buttons.Y - ButtonsSeparation());
        foreach (var c in Content()) c.SetRect(new Rect2(pos, csize));
        _buttons.SetRect(new Rect2(pos.X, pos.Y + csize.Y + ButtonsSeparation(), csize.X, buttons.Y));
    }

    private protected override void OnChildAdded(Node child)
    {
        base.OnChildAdded(child);
        if (child is Control) ChildControlsChanged();
    }
}

public partial class ConfirmationDialog : AcceptDialog
{
    readonly Button _cancel;

    public ConfirmationDialog()
    {
        Title = "Please Confirm...";
        MinSize = new Vector2I(200, 70);
        _cancel = AddCancelButton("Cancel");
    }

    public string CancelButtonText
    {
        get => _cancel.Text;
        set => _cancel.Text = value;
    }
}
