// Stand-in for the Godot engine API (Godot 4 C#): Label, LineEdit, TextEdit and RichTextLabel:
// text state, minimum sizes from the font metrics, LineEdit editing by key events, and the
// RichTextLabel's BBCode parsing into its parsed text.
using System.Globalization;
using System.Text;

namespace Godot;

public partial class Label : Control
{
    string _text = "";
    HorizontalAlignment _hAlign;
    VerticalAlignment _vAlign;
    TextServer.AutowrapMode _autowrap;
    TextServer.OverrunBehavior _overrun;
    bool _clip, _uppercase;
    /// <summary>
    /// _uppercase, _linesSkipped and _maxLinesVisible are never changed in this stub, which has no
    /// Uppercase, LinesSkipped or MaxLinesVisible property, so the text is never upper-cased and
    /// every line always counts; in Godot these are settable properties.
    /// </summary>
    int _linesSkipped, _maxLinesVisible = -1, _visibleChars = -1;
    float _visibleRatio = 1;

    public Label()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    public string Text
    {
        get => _text;
        set
        {
            value ??= "";
            if (_text == value) return;
            _text = value;
            if (_visibleRatio < 1) _visibleChars = (int)(GetTotalCharacterCount() * _visibleRatio);
            Changed();
        }
    }

    public HorizontalAlignment HorizontalAlignment { get => _hAlign; set { _hAlign = value; QueueRedraw(); } }
    public VerticalAlignment VerticalAlignment { get => _vAlign; set { _vAlign = value; QueueRedraw(); } }
    public TextServer.AutowrapMode AutowrapMode { get => _autowrap; set { _autowrap = value; Changed(); } }
    public bool ClipText { get => _clip; set { _clip = value; Changed(); } }
    public TextServer.OverrunBehavior TextOverrunBehavior { get => _overrun; set { _overrun = value; Changed(); } }
    public new Control.TextDirection TextDirection { get; set; }

    public int VisibleCharacters
    {
        get => _visibleChars;
        set
        {
            _visibleChars = value;
            int total = GetTotalCharacterCount();
            _visibleRatio = value < 0 || total == 0 ? 1 : Math.Min(1f, value / (float)total);
            QueueRedraw();
        }
    }

    public float VisibleRatio
    {
        get => _visibleRatio;
        set
        {
            _visibleRatio = value;
            _visibleChars = value >= 1 ? -1 : (int)(GetTotalCharacterCount() * value);
            QueueRedraw();
        }
    }

    void Changed()
    {
        UpdateMinimumSize();
        QueueRedraw();
    }

    Font LabelFont() => GetThemeFont("font");
    int LabelFontSize() => GetThemeFontSize("font_size");
    string Shown => _uppercase ? _text.ToUpper(CultureInfo.CurrentCulture) : _text;

    /// <summary>The text's lines: split at newlines, and wrapped at the label's width when
    /// autowrap is on.</summary>
    List<string> Lines()
    {
        float width = _autowrap != TextServer.AutowrapMode.Off ? Size.X - GetThemeStylebox("normal").GetMinimumSize().X : -1;
        return LabelFont().WrapLines(Shown, LabelFontSize(), width, _autowrap);
    }

    public int GetLineCount() => Lines().Count;

    /// <summary>Printable characters (spaces and newlines left out).</summary>
    public int GetTotalCharacterCount() => _text.Count(c => !char.IsWhiteSpace(c));

    /// <summary>Godot's Label minimum size: the widest line by the line count (with line spacing),
    /// at least one line high; only 1 px wide when wrapping, clipping or trimming; plus the
    /// "normal" stylebox.</summary>
    private protected override Vector2 BuiltinMinimumSize()
    {
        var font = LabelFont();
        int fs = LabelFontSize();
        float lineH = font.GetHeight(fs);
        int spacing = GetThemeConstant("line_spacing");
        var lines = Lines().Skip(_linesSkipped).ToList();
        if (_maxLinesVisible >= 0 && lines.Count > _maxLinesVisible) lines = lines.Take(_maxLinesVisible).ToList();
        int n = Math.Max(1, lines.Count);
        float w = lines.Count == 0 ? 0 : lines.Max(l => font.LineWidth(l, fs));
        float h = n * lineH + (n - 1) * spacing;
        var style = GetThemeStylebox("normal").GetMinimumSize();
        bool trims = _clip || _overrun != TextServer.OverrunBehavior.NoTrimming;
        if (_autowrap != TextServer.AutowrapMode.Off) return new Vector2(1, trims ? 1 : h) + style;
        if (trims) w = 1;
        return new Vector2(w, h) + style;
    }

    private protected override void OnResizedInternal()
    {
        if (_autowrap != TextServer.AutowrapMode.Off) UpdateMinimumSize();
    }
}

public partial class LineEdit : Control
{
    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextChangeRejectedEventHandler(string rejectedSubstring);
    public delegate void TextSubmittedEventHandler(string newText);
    public delegate void EditingToggledEventHandler(bool toggledOn);

    public event TextChangedEventHandler? TextChanged;
    public event TextChangeRejectedEventHandler? TextChangeRejected;
    public event TextSubmittedEventHandler? TextSubmitted;
    public event EditingToggledEventHandler? EditingToggled;

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "TextChanged";
        public static readonly StringName TextChangeRejected = "TextChangeRejected";
        public static readonly StringName TextSubmitted = "TextSubmitted";
        public static readonly StringName EditingToggled = "EditingToggled";
    }

    string _text = "";
    int _caret, _maxLength, _selFrom = -1, _selTo = -1;
    bool _expandToText, _editing;

    public LineEdit()
    {
        FocusMode = FocusModeEnum.All;
        MouseDefaultCursorShape = CursorShape.Ibeam;
    }

    /// <summary>Setting the text from code does not emit TextChanged (as in Godot); it is cut to
    /// MaxLength and the caret goes to the start.</summary>
    public string Text
    {
        get => _text;
        set
        {
            _text = "";
            _caret = 0;
            InsertTextAtCaret(value ?? "");
            _caret = 0;
            Deselect();
            if (_expandToText) UpdateMinimumSize();
            QueueRedraw();
        }
    }

    public string PlaceholderText { get; set; } = "";
    public HorizontalAlignment Alignment { get; set; }

    public int MaxLength
    {
        get => _maxLength;
        set
        {
            _maxLength = Math.Max(0, value);
            Text = _text;
        }
    }

    public bool Editable { get; set; } = true;
    public bool KeepEditingOnTextSubmit { get; set; }
    public bool ContextMenuEnabled { get; set; } = true;
    public bool ClearButtonEnabled { get; set; }
    public bool SelectingEnabled { get; set; } = true;
    public bool Flat { get; set; }
    public bool SelectAllOnFocus { get; set; }
    public bool CaretBlink { get; set; }
    public bool Secret { get; set; }
    public new Control.TextDirection TextDirection { get; set; }

    public int CaretColumn
    {
        get => _caret;
        set => _caret = Math.Clamp(value, 0, _text.Length);
    }

    /// <summary>Inserts at the caret, cut to MaxLength (the cut part is reported by
    /// TextChangeRejected); the caret moves past the insertion.</summary>
    public void InsertTextAtCaret(string text)
    {
        text ??= "";
        if (_maxLength > 0)
        {
            int available = Math.Max(0, _maxLength - _text.Length);
            if (text.Length > available)
            {
                EmitSignal(nameof(TextChangeRejected), text[available..]);
                text = text[..available];
            }
        }
        _caret = Math.Clamp(_caret, 0, _text.Length);
        _text = _text[.._caret] + text + _text[_caret..];
        _caret += text.Length;
    }

    /// <summary>Empties the text; unlike setting Text this emits TextChanged.</summary>
    public void Clear()
    {
        _text = "";
        _caret = 0;
        Deselect();
        TextEdited();
    }

    public void SelectAll()
    {
        if (!SelectingEnabled || _text.Length == 0) return;
        _selFrom = 0;
        _selTo = _text.Length;
    }

    public void Select(int from = 0, int to = -1)
    {
        if (!SelectingEnabled) return;
        if (to < 0 || to > _text.Length) to = _text.Length;
        from = Math.Clamp(from, 0, to);
        _selFrom = from;
        _selTo = to;
    }

    public void Deselect() => _selFrom = _selTo = -1;
    public bool HasSelection() => _selFrom >= 0 && _selTo > _selFrom;

    public void DeleteText(int fromColumn, int toColumn)
    {
        fromColumn = Math.Clamp(fromColumn, 0, _text.Length);
        toColumn = Math.Clamp(toColumn, fromColumn, _text.Length);
        _text = _text[..fromColumn] + _text[toColumn..];
        if (_caret > toColumn) _caret -= toColumn - fromColumn;
        else if (_caret > fromColumn) _caret = fromColumn;
    }

    public void DeleteCharAtCaret()
    {
        if (_caret < _text.Length) DeleteText(_caret, _caret + 1);
    }

    public void Unedit()
    {
        if (!_editing) return;
        _editing = false;
        EmitSignal(nameof(EditingToggled), false);
    }

    void TextEdited()
    {
        if (_expandToText) UpdateMinimumSize();
        QueueRedraw();
        EmitSignal(nameof(TextChanged), _text);
    }

    /// <summary>Typing into the focused field: characters, Backspace, Delete, caret keys; Enter
    /// emits TextSubmitted.</summary>
    private protected override void GuiInputNative(InputEvent @event)
    {
        // This stub handles only these keys, with no Shift selection, Ctrl shortcuts (copy, paste,
        // select all, word jumps) or context menu, unlike Godot's LineEdit, which handles them.
        if (@event is not InputEventKey k || !k.Pressed) return;
        switch (k.Keycode)
        {
            case Key.Enter or Key.KpEnter:
                EmitSignal(nameof(TextSubmitted), _text);
                if (!KeepEditingOnTextSubmit) Unedit();
                AcceptEvent();
                return;
            case Key.Left: CaretColumn = _caret - 1; AcceptEvent(); return;
            case Key.Right: CaretColumn = _caret + 1; AcceptEvent(); return;
            case Key.Home: CaretColumn = 0; AcceptEvent(); return;
            case Key.End: CaretColumn = _text.Length; AcceptEvent(); return;
        }
        if (!Editable) return;
        if (k.Keycode == Key.Backspace)
        {
            if (HasSelection()) { DeleteText(_selFrom, _selTo); Deselect(); }
            else if (_caret > 0) DeleteText(_caret - 1, _caret);
            else { AcceptEvent(); return; }
            TextEdited();
            AcceptEvent();
            return;
        }
        if (k.Keycode == Key.Delete)
        {
            if (HasSelection()) { DeleteText(_selFrom, _selTo); Deselect(); }
            else if (_caret < _text.Length) DeleteCharAtCaret();
            else { AcceptEvent(); return; }
            TextEdited();
            AcceptEvent();
            return;
        }
        long u = (long)k.Unicode;
        if (u >= 32 && u != 127 && !k.CtrlPressed)
        {
            if (HasSelection()) { DeleteText(_selFrom, _selTo); Deselect(); }
            string before = _text;
            InsertTextAtCaret(char.ConvertFromUtf32((int)u));
            if (_text != before) TextEdited();
            AcceptEvent();
        }
    }

    /// <summary>Room for a few 'M's (minimum_character_width), or the text when expanding to it,
    /// one font line high, plus the "normal" stylebox.</summary>
    private protected override Vector2 BuiltinMinimumSize()
    {
        var font = GetThemeFont("font");
        int fs = GetThemeFontSize("font_size");
        var style = GetThemeStylebox("normal").GetMinimumSize();
        float w = GetThemeConstant("minimum_character_width") * font.GetCharSize('M', fs).X;
        if (_expandToText) w = Math.Max(w, font.LineWidth(_text, fs));
        return style + new Vector2(w, font.GetHeight(fs));
    }
}

public partial class TextEdit : Control
{
    public enum LineWrappingMode : long { None = 0, Boundary = 1 }

    public event Action? TextChanged;
    public event Action? TextSet;
    public event Action? CaretChanged;

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "TextChanged";
        public static readonly StringName TextSet = "TextSet";
        public static readonly StringName CaretChanged = "CaretChanged";
    }

    string _text = "";
    int _caretLine, _caretColumn;
    bool _fitHeight;

    public TextEdit()
    {
        FocusMode = FocusModeEnum.All;
        ClipContents = true;
        MouseDefaultCursorShape = CursorShape.Ibeam;
    }

    /// <summary>Setting the text from code emits TextSet, not TextChanged (as in Godot).</summary>
    public string Text
    {
        get => _text;
        set
        {
            _text = (value ?? "").Replace("\r\n", "\n");
            _caretLine = _caretColumn = 0;
            if (_fitHeight) UpdateMinimumSize();
            QueueRedraw();
            EmitSignal(nameof(TextSet));
        }
    }

    public string PlaceholderText { get; set; } = "";
    public bool Editable { get; set; } = true;
    public bool ContextMenuEnabled { get; set; } = true;
    public bool SelectingEnabled { get; set; } = true;
    public LineWrappingMode WrapMode { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; } = TextServer.AutowrapMode.WordSmart;
    public bool CaretBlink { get; set; }
    public new Control.TextDirection TextDirection { get; set; }

    string[] LineArray => _text.Split('\n');

    public int GetLineCount() => LineArray.Length;
    public string GetLine(int line) => line >= 0 && line < GetLineCount() ? LineArray[line] : "";

    public void Clear()
    {
        _text = "";
        _caretLine = _caretColumn = 0;
        QueueRedraw();
        EmitSignal(nameof(TextSet));
    }

    int CaretOffset()
    {
        var lines = LineArray;
        int ofs = 0;
        for (int i = 0; i < _caretLine && i < lines.Length; i++) ofs += lines[i].Length + 1;
        return Math.Min(_text.Length, ofs + _caretColumn);
    }

    /// <summary>
    /// caretIndex is ignored in this stub and the text goes in at the single caret, while Godot's
    /// TextEdit can insert at each of several carets.
    /// </summary>
    public void InsertTextAtCaret(string text, int caretIndex = -1)
    {
        text ??= "";
        int ofs = CaretOffset();
        int fromLine = _caretLine;
        _text = _text[..ofs] + text + _text[ofs..];
        var inserted = text.Split('\n');
        _caretLine += inserted.Length - 1;
        _caretColumn = inserted.Length > 1 ? inserted[^1].Length : _caretColumn + text.Length;
        Edited(fromLine, _caretLine);
    }

    /// <summary>
    /// Deselect does nothing and HasSelection always gives false in this stub, whatever caretIndex
    /// is; Godot's TextEdit keeps a selection for each caret and reports it.
    /// </summary>
    public void Deselect(int caretIndex = -1) { }
    public bool HasSelection(int caretIndex = -1) => false;

    void Edited(int fromLine, int toLine)
    {
        if (_fitHeight) UpdateMinimumSize();
        QueueRedraw();
        EmitSignal(nameof(TextChanged));
    }

    /// <summary>Typing into the focused editor: characters, Enter (new line) and Backspace.</summary>
    private protected override void GuiInputNative(InputEvent @event)
    {
        // Only Enter, Backspace and printable characters are handled in this stub, so arrow keys,
        // Delete, Home/End and shortcuts do nothing, unlike Godot's TextEdit.
        if (@event is not InputEventKey k || !k.Pressed || !Editable) return;
        if (k.Keycode is Key.Enter or Key.KpEnter)
        {
            InsertTextAtCaret("\n");
            AcceptEvent();
            return;
        }
        if (k.Keycode == Key.Backspace)
        {
            int ofs = CaretOffset();
            if (ofs > 0)
            {
                bool joinsLine = _text[ofs - 1] == '\n';
                _text = _text[..(ofs - 1)] + _text[ofs..];
                if (joinsLine)
                {
                    _caretLine--;
                    _caretColumn = GetLine(_caretLine).Length - (LineArray[_caretLine].Length - _caretColumn);
                    _caretColumn = Math.Max(0, _caretColumn);
                }
                else _caretColumn--;
                Edited(_caretLine, _caretLine);
            }
            AcceptEvent();
            return;
        }
        long u = (long)k.Unicode;
        if (u >= 32 && u != 127 && !k.CtrlPressed)
        {
            InsertTextAtCaret(char.ConvertFromUtf32((int)u));
            AcceptEvent();
        }
    }

    private protected override Vector2 BuiltinMinimumSize()
    {
        var style = GetThemeStylebox("normal").GetMinimumSize();
        if (!_fitHeight) return style;
        var font = GetThemeFont("font");
        int fs = GetThemeFontSize("font_size");
        return style + new Vector2(0, GetLineCount() * (font.GetHeight(fs) + GetThemeConstant("line_spacing")));
    }
}

public partial class RichTextLabel : Control
{
    public delegate void MetaClickedEventHandler(Variant meta);

    /// <summary>
    /// MetaClicked and Finished are never emitted in this stub, while Godot's RichTextLabel emits
    /// them when a [url] is clicked and when the text has finished processing.
    /// </summary>
    public event MetaClickedEventHandler? MetaClicked;
    public event Action? Finished;

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName MetaClicked = "MetaClicked";
        public static readonly StringName Finished = "Finished";
    }

    /// <summary>Tags Godot's parser knows; any other [..] stays in the text literally.</summary>
    static readonly HashSet<string> KnownTags = new()
    {
        "b", "i", "u", "s", "code", "p", "center", "left", "right", "fill", "indent", "url", "hint", "img", "font",
        "font_size", "opentype_features", "otf", "lang", "color", "bgcolor", "fgcolor", "outline_size", "outline_color",
        "table", "cell", "ul", "ol", "lb", "rb", "br", "char", "dropcap", "wave", "tornado", "shake", "fade", "rainbow",
        "pulse", "lrm", "rlm", "lre", "rle", "lro", "rlo", "pdf", "alm", "lri", "rli", "fsi", "pdi", "zwj", "zwnj", "wj", "shy",
    };

    static readonly Dictionary<string, string> CharTags = new()
    {
        ["lb"] = "[", ["rb"] = "]", ["br"] = "\n", ["lrm"] = "\u200E", ["rlm"] = "\u200F", ["lre"] = "\u202A",
        ["rle"] = "\u202B", ["lro"] = "\u202D", ["rlo"] = "\u202E", ["pdf"] = "\u202C", ["alm"] = "\u061C",
        ["lri"] = "\u2066", ["rli"] = "\u2067", ["fsi"] = "\u2068", ["pdi"] = "\u2069", ["zwj"] = "\u200D",
        ["zwnj"] = "\u200C", ["wj"] = "\u2060", ["shy"] = "\u00AD",
    };

    string _text = "";
    bool _bbcode, _fitContent;
    readonly StringBuilder _parsed = new();
    readonly List<string> _stack = new();
    int _visibleChars = -1;
    float _visibleRatio = 1;
    TextServer.AutowrapMode _autowrap = TextServer.AutowrapMode.WordSmart;

    public RichTextLabel()
    {
        ClipContents = true;
    }

    /// <summary>The label's source text. Setting it replaces the content (parsed as BBCode when
    /// BbcodeEnabled); AppendText and the Push/Add methods change the content, not this.</summary>
    public string Text
    {
        get => _text;
        set
        {
            value ??= "";
            if (_text == value) return;
            _text = value;
            ApplyText();
        }
    }

    public bool BbcodeEnabled
    {
        get => _bbcode;
        set
        {
            if (_bbcode == value) return;
            _bbcode = value;
            ApplyText();
        }
    }

    void ApplyText()
    {
        if (_bbcode) ParseBbcode(_text);
        else
        {
            Clear();
            AddText(_text);
        }
    }

    public bool FitContent { get => _fitContent; set { _fitContent = value; UpdateMinimumSize(); } }
    public bool ScrollActive { get; set; } = true;
    public bool ScrollFollowing { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get => _autowrap; set { _autowrap = value; ContentChanged(); } }
    public bool ContextMenuEnabled { get; set; }
    public bool SelectionEnabled { get; set; }
    public bool MetaUnderlined { get; set; } = true;
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public new Control.TextDirection TextDirection { get; set; }

    public int VisibleCharacters
    {
        get => _visibleChars;
        set
        {
            _visibleChars = value;
            int total = GetTotalCharacterCount();
            _visibleRatio = value < 0 || total == 0 ? 1 : Math.Min(1f, value / (float)total);
        }
    }

    public float VisibleRatio
    {
        get => _visibleRatio;
        set
        {
            _visibleRatio = value;
            _visibleChars = value >= 1 ? -1 : (int)(GetTotalCharacterCount() * value);
        }
    }

    void ContentChanged()
    {
        if (_fitContent) UpdateMinimumSize();
        QueueRedraw();
    }

    /// <summary>Empties the content (the Text property is kept, as in Godot).</summary>
    public void Clear()
    {
        _parsed.Clear();
        _stack.Clear();
        ContentChanged();
    }

    public void AddText(string text)
    {
        _parsed.Append(text ?? "");
        ContentChanged();
    }

    public void Newline()
    {
        _parsed.Append('\n');
        ContentChanged();
    }

    public void ParseBbcode(string bbcode)
    {
        Clear();
        AppendText(bbcode);
    }

    /// <summary>Appends BBCode: known tags are taken out (with [lb]/[rb]/[br] and the control-
    /// character tags turned into their characters, [img] into a space, lists and indents into a
    /// tab); an unknown tag, or a closing tag that does not match the open one, stays as text.</summary>
    public void AppendText(string bbcode)
    {
        bbcode ??= "";
        int pos = 0;
        while (pos < bbcode.Length)
        {
            int brk = bbcode.IndexOf('[', pos);
            if (brk < 0)
            {
                _parsed.Append(bbcode, pos, bbcode.Length - pos);
                break;
            }
            if (brk > pos) _parsed.Append(bbcode, pos, brk - pos);
            int end = bbcode.IndexOf(']', brk + 1);
            if (end < 0)
            {
                _parsed.Append(bbcode, brk, bbcode.Length - brk);
                break;
            }
            string tag = bbcode[(brk + 1)..end];
            if (tag.StartsWith('/'))
            {
                string closing = tag[1..];
                if (_stack.Count > 0 && _stack[^1] == closing)
                {
                    _stack.RemoveAt(_stack.Count - 1);
                    pos = end + 1;
                }
                else
                {
                    _parsed.Append('[');
                    pos = brk + 1;
                }
                continue;
            }
            string name = TagName(tag);
            if (!KnownTags.Contains(name))
            {
                _parsed.Append('[');
                pos = brk + 1;
                continue;
            }
            pos = end + 1;
            if (CharTags.TryGetValue(name, out var ch)) { _parsed.Append(ch); continue; }
            if (name == "char")
            {
                string hex = tag.Length > 5 ? tag[5..] : "";
                if (int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int cp) && cp > 0 && cp <= 0x10FFFF)
                    _parsed.Append(char.ConvertFromUtf32(cp));
                continue;
            }
            if (name == "img")
            {
                int close = bbcode.IndexOf("[/img]", pos, StringComparison.Ordinal);
                pos = close < 0 ? bbcode.Length : close + "[/img]".Length;
                _parsed.Append(' ');
                continue;
            }
            if (name is "indent" or "ul" or "ol") _parsed.Append('\t');
            _stack.Add(name);
        }
        ContentChanged();
    }

    static string TagName(string tag)
    {
        int cut = tag.IndexOfAny(new[] { ' ', '=' });
        return cut < 0 ? tag : tag[..cut];
    }

    public void Pop()
    {
        if (_stack.Count > 0) _stack.RemoveAt(_stack.Count - 1);
    }

    public string GetParsedText() => _parsed.ToString();
    public int GetTotalCharacterCount() => _parsed.ToString().Count(c => c != '\n');

    Font BodyFont() => GetThemeFont("normal_font");
    int BodyFontSize() => GetThemeFontSize("normal_font_size");

    List<string> Lines()
    {
        float width = _autowrap != TextServer.AutowrapMode.Off ? Size.X - GetThemeStylebox("normal").GetMinimumSize().X : -1;
        return BodyFont().WrapLines(_parsed.ToString().Replace("\t", "    "), BodyFontSize(), width, _autowrap);
    }

    public int GetLineCount() => _parsed.Length == 0 ? 0 : Lines().Count;

    float LineStep() => BodyFont().GetHeight(BodyFontSize()) + GetThemeConstant("line_separation");

    public int GetContentHeight() => (int)(GetLineCount() * LineStep());

    public int GetContentWidth()
    {
        var lines = Lines();
        return lines.Count == 0 ? 0 : (int)lines.Max(l => BodyFont().LineWidth(l, BodyFontSize()));
    }

    /// <summary>Godot's RichTextLabel minimum size: the "normal" stylebox, plus the content when
    /// FitContent (only 1 px wide when wrapping).</summary>
    private protected override Vector2 BuiltinMinimumSize()
    {
        var style = GetThemeStylebox("normal").GetMinimumSize();
        var min = Vector2.Zero;
        if (_fitContent) min = new Vector2(GetContentWidth(), GetContentHeight());
        return style + (_autowrap != TextServer.AutowrapMode.Off ? new Vector2(1, min.Y) : min);
    }

    private protected override void OnResizedInternal()
    {
        if (_fitContent && _autowrap != TextServer.AutowrapMode.Off) UpdateMinimumSize();
    }
}
