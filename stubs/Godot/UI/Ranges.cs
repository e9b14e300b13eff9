// Stand-in for the Godot engine API (Godot 4 C#): Range (clamped, stepped value; ValueChanged when
// the setter changes it), Slider/HSlider/VSlider, SpinBox (with its LineEdit showing the value) and
// ProgressBar.
using System.Globalization;

namespace Godot;

public partial class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);

    public event ValueChangedEventHandler? ValueChanged;
    public event Action? Changed;

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ValueChanged = "ValueChanged";
        public static readonly StringName Changed = "Changed";
    }

    public new class MethodName : Control.MethodName
    {
        public static readonly StringName SetValueNoSignal = "SetValueNoSignal";
    }

    double _min, _max = 100, _step = 1, _page, _value;
    bool _rounded, _allowGreater, _allowLesser;

    public double MinValue
    {
        get => _min;
        set
        {
            if (_min == value) return;
            _min = value;
            _max = Math.Max(_max, _min);
            _page = Math.Clamp(_page, 0, _max - _min);
            Value = _value;
            EmitChangedInternal();
        }
    }

    public double MaxValue
    {
        get => _max;
        set
        {
            double v = Math.Max(value, _min);
            if (_max == v) return;
            _max = v;
            _page = Math.Clamp(_page, 0, _max - _min);
            Value = _value;
            EmitChangedInternal();
        }
    }

    public double Step
    {
        get => _step;
        set
        {
            if (_step == value) return;
            _step = value;
            EmitChangedInternal();
        }
    }

    public double Page
    {
        get => _page;
        set
        {
            double v = Math.Clamp(value, 0, _max - _min);
            if (_page == v) return;
            _page = v;
            Value = _value;
            EmitChangedInternal();
        }
    }

    /// <summary>Snapped to Step from MinValue, rounded when Rounded, and kept within
    /// [MinValue, MaxValue - Page] unless AllowLesser/AllowGreater. A change emits ValueChanged
    /// (only while the range is in the tree, as in Godot).</summary>
    public double Value
    {
        get => _value;
        set
        {
            double prev = _value;
            SetValueNoSignal(value);
            if (_value != prev && IsInsideTree())
            {
                _ValueChanged(_value);
                EmitSignal(nameof(ValueChanged), _value);
            }
        }
    }

    public double Ratio
    {
        get
        {
            if (Mathf.IsEqualApprox(_max, _min)) return 1;
            double v = Math.Clamp(_value, _min, _max);
            return (v - _min) / (_max - _min);
        }
        set
        {
            double percent = (_max - _min) * value;
            double v = _step > 0 ? UiMath.Round(percent / _step) * _step + _min : percent + _min;
            Value = Math.Clamp(v, _min, _max);
        }
    }

    public bool Rounded { get => _rounded; set { _rounded = value; } }
    public bool AllowGreater { get => _allowGreater; set { _allowGreater = value; } }
    public bool AllowLesser { get => _allowLesser; set { _allowLesser = value; } }

    public virtual void _ValueChanged(double newValue) { }

    public void SetValueNoSignal(double value)
    {
        if (!double.IsFinite(value)) return;
        if (_step > 0) value = UiMath.Round((value - _min) / _step) * _step + _min;
        if (_rounded) value = UiMath.Round(value);
        if (!_allowGreater && value > _max - _page) value = _max - _page;
        if (!_allowLesser && value < _min) value = _min;
        if (_value == value) return;
        _value = value;
        OnValueSet();
        QueueRedraw();
    }

    /// <summary>Engine-side reaction to a new value, with or without the signal.</summary>
    private protected virtual void OnValueSet() { }

    void EmitChangedInternal()
    {
        if (IsInsideTree()) EmitSignal(nameof(Changed));
    }
}

public partial class Slider : Range
{
    public delegate void DragEndedEventHandler(bool valueChanged);

    public event Action? DragStarted;
    public event DragEndedEventHandler? DragEnded;

    public new class SignalName : Range.SignalName
    {
        public static readonly StringName DragStarted = "DragStarted";
        public static readonly StringName DragEnded = "DragEnded";
    }

    private protected readonly bool VerticalSlider;

    public Slider() : this(false) { }

    private protected Slider(bool vertical)
    {
        VerticalSlider = vertical;
        FocusMode = FocusModeEnum.All;
    }

    public bool Editable { get; set; } = true;

    private protected override Vector2 BuiltinMinimumSize()
    {
        var style = GetThemeStylebox("slider").GetMinimumSize();
        var grabber = GetThemeIcon("grabber");
        var g = grabber != null ? new Vector2(grabber.GetWidth(), grabber.GetHeight()) : new Vector2(16, 16);
        return VerticalSlider ? new Vector2(Math.Max(style.X, g.X), style.Y) : new Vector2(style.X, Math.Max(style.Y, g.Y));
    }
}

public partial class HSlider : Slider
{
    public HSlider() : base(false) => SizeFlagsVertical = SizeFlags.ShrinkBegin;
}

public partial class VSlider : Slider
{
    public VSlider() : base(true) => SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
}

public partial class SpinBox : Range
{
    readonly LineEdit _lineEdit = new() { Name = "LineEdit" };
    string _prefix = "", _suffix = "";
    /// <summary>
    /// A fixed arrow column width is used here. Godot takes this width from the theme's updown
    /// icon.
    /// </summary>
    const float ArrowsWidth = 16;

    public SpinBox()
    {
        _lineEdit.TextSubmitted += _ => Apply();
        _lineEdit.FocusExited += Apply;
        AddChild(_lineEdit, false, InternalMode.Front);
        UpdateText();
    }

    public HorizontalAlignment Alignment { get => _lineEdit.Alignment; set => _lineEdit.Alignment = value; }
    public bool Editable { get => _lineEdit.Editable; set => _lineEdit.Editable = value; }
    public bool SelectAllOnFocus { get => _lineEdit.SelectAllOnFocus; set => _lineEdit.SelectAllOnFocus = value; }

    public string Prefix
    {
        get => _prefix;
        set { _prefix = value ?? ""; UpdateText(); }
    }

    public string Suffix
    {
        get => _suffix;
        set { _suffix = value ?? ""; UpdateText(); }
    }

    public LineEdit GetLineEdit() => _lineEdit;

    /// <summary>Reads the typed number (prefix and suffix taken off) into Value, then shows the
    /// resulting value again.</summary>
    public void Apply()
    {
        string t = _lineEdit.Text.Trim();
        if (_prefix.Length > 0 && t.StartsWith(_prefix)) t = t[_prefix.Length..].Trim();
        if (_suffix.Length > 0 && t.EndsWith(_suffix)) t = t[..^_suffix.Length].Trim();
        // Only a plain number is accepted here, with a comma read as the decimal point. Godot's
        // SpinBox evaluates the text as an expression, so input such as 2*3 sets a value in Godot
        // but is rejected here, and the text is reset to the current value.
        if (double.TryParse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) Value = v;
        UpdateText();
    }

    /// <summary>The value with as many decimals as Step has, between the prefix and suffix.</summary>
    void UpdateText()
    {
        int decimals = StepDecimals(Step);
        string value = Math.Round(Value, decimals).ToString("0." + new string('#', Math.Max(1, decimals)), CultureInfo.InvariantCulture);
        if (_prefix.Length > 0) value = _prefix + " " + value;
        if (_suffix.Length > 0) value += " " + _suffix;
        _lineEdit.Text = value;
    }

    static int StepDecimals(double step)
    {
        if (step <= 0) return 15;
        int d = 0;
        while (d < 15 && Math.Abs(step * Math.Pow(10, d) - Math.Round(step * Math.Pow(10, d))) > 1e-9) d++;
        return d;
    }

    private protected override void OnValueSet() => UpdateText();

    private protected override Vector2 BuiltinMinimumSize()
    {
        var ms = _lineEdit.GetCombinedMinimumSize();
        return new Vector2(ms.X + ArrowsWidth, ms.Y);
    }

    private protected override void OnResizedInternal() => LayoutLineEdit();

    private protected override void OnEnterTree()
    {
        base.OnEnterTree();
        UpdateText();
        LayoutLineEdit();
    }

    void LayoutLineEdit() => _lineEdit.SetRect(new Rect2(0, 0, Math.Max(0, Size.X - ArrowsWidth), Size.Y));
}

public partial class ProgressBar : Range
{
    bool _showPercentage = true;

    public ProgressBar()
    {
        SizeFlagsVertical = SizeFlags.ShrinkBegin;
        Step = 0.01;
    }

    public bool ShowPercentage
    {
        get => _showPercentage;
        set { _showPercentage = value; UpdateMinimumSize(); }
    }

    private protected override Vector2 BuiltinMinimumSize()
    {
        var bg = GetThemeStylebox("background").GetMinimumSize();
        var min = UiMath.Max(bg, GetThemeStylebox("fill").GetMinimumSize());
        if (_showPercentage)
        {
            var font = GetThemeFont("font");
            int fs = GetThemeFontSize("font_size");
            min.Y = Math.Max(min.Y, bg.Y + font.GetHeight(fs));
        }
        else min = UiMath.Max(min, Vector2.One);
        return min;
    }
}
