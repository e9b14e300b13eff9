/*
 * Runs the character screen: a list of the account's characters, a large 3D-style preview and a
 * form for creating a new one. _Ready builds all three columns, registers with the shared Net
 * connection and asks the server for the character list; replies come back through OnMessage,
 * which refills the list or reports errors. The _waiting flag is set while a list, create or
 * select request is outstanding and disables the action buttons. _previewForm decides whether the
 * preview shows the selected list entry or the form's current choices. When Net.I.AutoTest is set,
 * AutoStep drives the screen without user input.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>Hesaba bağlı her şey burada: liste, oluşturma, modeller.</summary>
[ScriptPath("res://scripts/CharacterSelect.cs")]
public partial class CharacterSelect : Control, INetHandler
{
    /// <summary>
    /// The form stores plain indices into these three arrays. The button rows are built in the same
    /// order, so index i always means both Classes[i] and _classButtons[i].
    /// </summary>
    private static readonly CharacterClass[] Classes =
    { CharacterClass.Kam, CharacterClass.Alp, CharacterClass.Mergen };
    private static readonly Side[] Sides = { Side.AkBoylar, Side.BozkurtBoylari };
    private static readonly byte[] Bodies = { 0, 1 };

    /// <summary>
    /// Filled by BuildForm. The Select* methods index into these lists, so they can only run after
    /// the form is built.
    /// </summary>
    private readonly List<Godot.Button> _sideButtons = new();
    private readonly List<Godot.Button> _classButtons = new();
    private readonly List<Godot.Button> _bodyButtons = new();

    private ItemList _list;
    private Godot.Button _enter, _create, _logout;
    private LineEdit _name;
    private Label _nameHint, _sideLore, _status, _slots;
    private Label _caption, _captionSub, _classDesc, _classRole;
    private RoleIcon _classIcon;
    private CharacterPreview _preview;
    /// <summary>
    /// Indices into Sides, Classes and Bodies. The Select* methods clamp them, so the Selected*
    /// properties below never go out of range.
    /// </summary>
    private int _side, _class, _body;
    private bool _waiting, _previewForm;
    /// <summary>
    /// Starts empty so that length checks work before the server answers. Row i of _list always
    /// shows _characters[i], because SetCharacters rebuilds both together.
    /// </summary>
    private CharacterSummary[] _characters = Array.Empty<CharacterSummary>();

    private Side SelectedSide => Sides[_side];
    private CharacterClass SelectedClass => Classes[_class];
    private byte SelectedBody => Bodies[_body];

    public override void _Ready()
    {
        // Null-conditional, so the screen still builds when no audio singleton exists.
        Audio.I?.EnterMenu();
        Theme = Ui.Theme;
        AddChild(Ui.Background());

        var page = new MarginContainer();
        page.SetAnchorsPreset(LayoutPreset.FullRect);
        foreach (var side in new[] { "left", "right" }) page.AddThemeConstantOverride("margin_" + side, 32);
        foreach (var side in new[] { "top", "bottom" }) page.AddThemeConstantOverride("margin_" + side, 24);
        AddChild(page);

        var content = new VBoxContainer();
        content.AddThemeConstantOverride("separation", 14);
        page.AddChild(content);

        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 12);
        header.AddChild(Ui.Outlined(Ui.Title(Texts.CharSelectTitle, 34, Ui.Accent), 6));
        header.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });
        var account = Ui.Outlined(Ui.Label("Hesap: " + Net.I.Username, 15, Ui.Muted), 4);
        account.VerticalAlignment = VerticalAlignment.Center;
        header.AddChild(account);
        _logout = new Godot.Button { Text = Texts.CharLogout };
        _logout.Pressed += () => Net.I.ReturnToLogin("Oturum kapatıldı.");
        header.AddChild(_logout);
        content.AddChild(header);

        var columns = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        columns.AddThemeConstantOverride("separation", 18);
        content.AddChild(columns);

        // Columns appear left to right in the order they are added: list, preview, form.
        BuildList(columns);
        BuildPreview(columns);
        BuildForm(columns);

        _status = Ui.Status();
        content.AddChild(Ui.Outlined(_status, 4));
        // The loading text stays until a CharacterList or ErrorMessage reply replaces it.
        Ui.SetStatus(_status, Texts.CharLoading);

        // Must come after BuildForm, because these calls press buttons and fill labels that the
        // form creates. They also give each toggle row an initial pressed button.
        SelectSide(0);
        SelectClass(0);
        SelectBody(0);

        // Registering before sending ensures the list reply reaches OnMessage. _waiting keeps
        // Enter and Create disabled until that reply arrives.
        Net.I.Register(this);
        Net.I.Send(new CharacterListRequest());
        _waiting = true;
        UpdateButtons();
    }

    public override void _ExitTree()
    {
        // Pairs with Register so the connection stops delivering messages to this node once it
        // leaves the tree.
        Net.I.Unregister(this);
    }

    private void BuildList(HBoxContainer columns)
    {
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(330, 0) };
        columns.AddChild(panel);

        var list = new VBoxContainer();
        list.AddThemeConstantOverride("separation", 10);
        panel.AddChild(list);

        var header = new HBoxContainer();
        var title = Ui.Title(Texts.CharListTitle, 22);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(title);
        _slots = Ui.Label("", 13, Ui.Muted);
        _slots.VerticalAlignment = VerticalAlignment.Center;
        header.AddChild(_slots);
        list.AddChild(header);

        _list = new ItemList { SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 200) };
        _list.AddThemeFontSizeOverride("font_size", 16);
        _list.AddThemeConstantOverride("v_separation", 10);
        // Picking a row switches the preview back to the stored character and re-evaluates whether
        // Enter is allowed.
        _list.ItemSelected += _ => { _previewForm = false; UpdatePreview(); UpdateButtons(); };
        // Double-click or Enter on a row goes straight to the same path as the Enter button.
        _list.ItemActivated += _ => OnEnter();
        list.AddChild(_list);

        _enter = new Godot.Button { Text = Texts.CharEnter, Disabled = true, CustomMinimumSize = new Vector2(0, 50) };
        _enter.AddThemeFontSizeOverride("font_size", 20);
        var titleFont = Ui.TitleFont;
        // The title font is applied only when one is available; otherwise the theme font stays.
        if (titleFont != null) _enter.AddThemeFontOverride("font", titleFont);
        _enter.Pressed += OnEnter;
        list.AddChild(_enter);
    }

    /// <summary>Büyük önizleme: seçilen karakter (ya da formdaki seçim).</summary>
    private void BuildPreview(HBoxContainer columns)
    {
        var stack = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        stack.AddThemeConstantOverride("separation", 6);
        columns.AddChild(stack);

        _caption = Ui.Outlined(Ui.Title("", 26, Ui.Accent), 6);
        _caption.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(_caption);

        _captionSub = Ui.Outlined(Ui.Label("", 15, Ui.TextColor), 4);
        _captionSub.HorizontalAlignment = HorizontalAlignment.Center;
        stack.AddChild(_captionSub);

        var frame = new PanelContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        frame.AddThemeStyleboxOverride("panel", Ui.HudPanel(6, 6));
        stack.AddChild(frame);
        frame.AddChild(new TextureRect { Texture = CharacterPreview.BackgroundTexture, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = MouseFilterEnum.Ignore });

        _preview = new CharacterPreview { SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(240, 300) };
        frame.AddChild(_preview);
    }

    /// <summary>Yeni karakter formu: ad, boy birliği, beden ve sınıf seçimi.</summary>
    private void BuildForm(HBoxContainer columns)
    {
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(400, 0) };
        columns.AddChild(panel);

        var form = new VBoxContainer();
        form.AddThemeConstantOverride("separation", 7);
        panel.AddChild(form);

        form.AddChild(Ui.Title(Texts.CharNewTitle, 22));

        form.AddChild(Ui.Label(Texts.CharNameLabel, 14, Ui.Muted));
        _name = Ui.Field($"{NameRules.CharacterNameMin}–{NameRules.CharacterNameMax} harf (Türkçe harfler olur)");
        // Caps typing at 20 characters; the real rules are checked in ValidateName.
        _name.MaxLength = 20;
        // Re-validates on every keystroke, which also refreshes the caption while the form drives
        // the preview.
        _name.TextChanged += _ => ValidateName();
        _name.TextSubmitted += _ => OnCreate();
        form.AddChild(_name);
        _nameHint = Ui.Label("", 13, Ui.Muted);
        _nameHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        form.AddChild(_nameHint);

        form.AddChild(Ui.Label(Texts.CharSideLabel, 14, Ui.Muted));
        var sideRow = new HBoxContainer();
        sideRow.AddThemeConstantOverride("separation", 8);
        form.AddChild(sideRow);
        var sidesGroup = new ButtonGroup();
        // The loop copies i into index because a C# for-loop variable is shared across iterations.
        // Capturing i directly would make every handler see Sides.Length.
        for (int i = 0; i < Sides.Length; i++)
        {
            var side = new Godot.Button
            {
                Text = Texts.SideName(Sides[i]), ToggleMode = true, ButtonGroup = sidesGroup,
                SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 40),
            };
            // The result of Ui.Selectable is kept, since the wired-up and stored button must be
            // the one it returns.
            side = Ui.Selectable(side);
            int index = i;
            // Choosing from the form switches the preview to the form's live choices.
            side.Pressed += () => { SelectSide(index); _previewForm = true; UpdatePreview(); };
            sideRow.AddChild(side);
            _sideButtons.Add(side);
        }
        _sideLore = Ui.Label("", 13, Ui.Muted);
        _sideLore.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _sideLore.CustomMinimumSize = new Vector2(350, 54);
        form.AddChild(_sideLore);

        form.AddChild(Ui.Label(Texts.CharBodyLabel, 14, Ui.Muted));
        var bodyRow = new HBoxContainer();
        bodyRow.AddThemeConstantOverride("separation", 8);
        form.AddChild(bodyRow);
        var bodyGroup = new ButtonGroup();
        for (int i = 0; i < Bodies.Length; i++)
        {
            var body = new Godot.Button
            {
                Text = Texts.BodyName(Bodies[i]), ToggleMode = true, ButtonGroup = bodyGroup,
                SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 36),
            };
            body = Ui.Selectable(body);
            int index = i;
            body.Pressed += () => { SelectBody(index); _previewForm = true; UpdatePreview(); };
            bodyRow.AddChild(body);
            _bodyButtons.Add(body);
        }

        form.AddChild(Ui.Label(Texts.CharClassLabel, 14, Ui.Muted));
        var classRow = new HBoxContainer();
        classRow.AddThemeConstantOverride("separation", 8);
        form.AddChild(classRow);
        var classGroup = new ButtonGroup();
        for (int i = 0; i < Classes.Length; i++)
        {
            var cls = new Godot.Button
            {
                ToggleMode = true, ButtonGroup = classGroup,
                SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 66),
                TooltipText = Texts.ClassDescription(Classes[i]),
            };
            cls = Ui.Selectable(cls);
            // The overlay ignores the mouse so clicks on the icon and label still reach the toggle
            // button underneath.
            var content = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
            content.SetAnchorsPreset(LayoutPreset.FullRect);
            content.AddThemeConstantOverride("separation", 2);
            var icon = new RoleIcon { Class = Classes[i], CustomMinimumSize = new Vector2(30, 30), SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
            content.AddChild(icon);
            var name = Ui.Label(Texts.ClassName(Classes[i]), 15);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            name.MouseFilter = MouseFilterEnum.Ignore;
            content.AddChild(name);
            cls.AddChild(content);
            int index = i;
            cls.Pressed += () => { SelectClass(index); _previewForm = true; UpdatePreview(); };
            classRow.AddChild(cls);
            _classButtons.Add(cls);
        }

        var classInfo = new HBoxContainer();
        classInfo.AddThemeConstantOverride("separation", 8);
        _classIcon = new RoleIcon { CustomMinimumSize = new Vector2(26, 26) };
        classInfo.AddChild(_classIcon);
        _classRole = Ui.Label("", 15, Ui.Accent);
        _classRole.VerticalAlignment = VerticalAlignment.Center;
        classInfo.AddChild(_classRole);
        form.AddChild(classInfo);

        _classDesc = Ui.Label("", 14, Ui.TextColor);
        _classDesc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _classDesc.CustomMinimumSize = new Vector2(350, 0);
        form.AddChild(_classDesc);

        // The expanding spacer pushes the Create button to the bottom of the panel.
        form.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });
        _create = new Godot.Button { Text = Texts.CharCreate, CustomMinimumSize = new Vector2(0, 44) };
        _create.Pressed += OnCreate;
        form.AddChild(_create);
    }

    private void SelectBody(int i)
    {
        // Out-of-range requests snap to the nearest valid index; for example SelectBody(5) gives
        // _body 1. Pressing the button inside its ButtonGroup keeps the toggle row in step when
        // this is called from code.
        _body = Math.Clamp(i, 0, Bodies.Length - 1);
        _bodyButtons[_body].ButtonPressed = true;
    }

    private void SelectSide(int i)
    {
        _side = Math.Clamp(i, 0, Sides.Length - 1);
        _sideButtons[_side].ButtonPressed = true;
        // Each side choice also swaps the lore text shown under the side buttons.
        _sideLore.Text = Texts.SideLore(SelectedSide);
    }

    private void SelectClass(int i)
    {
        _class = Math.Clamp(i, 0, Classes.Length - 1);
        _classButtons[_class].ButtonPressed = true;
        // Updates the shared icon, role line and description together so they always describe the
        // same class.
        _classIcon.Class = SelectedClass;
        _classRole.Text = Texts.ClassRole(SelectedClass);
        _classDesc.Text = Texts.ClassDescription(SelectedClass);
    }

    /// <summary>Önizleme seçili karakter gösterir; formdaysa canlı önizleme.</summary>
    private void UpdatePreview()
    {
        var selected = _list.GetSelectedItems();
        // The list entry is shown only outside form mode, and only when the selected row has a
        // matching entry in _characters. In every other case the form's choices are previewed.
        if (!_previewForm && selected.Length > 0 && selected[0] < _characters.Length)
        {
            var c = _characters[selected[0]];
            _preview.Show(c.Class, c.Side, c.BodyType);
            // Armor and both weapon slots come from the character's stored gear.
            _preview.SetArmor(Armor.FromPieces(c.Gear), c.PathId);
            var (hand, off) = Armor.WeaponsOf(c.Gear);
            _preview.SetGear(hand, off);
            _caption.Text = c.Name;
            _captionSub.Text = $"{Texts.ClassName(c.Class)} · Sv {c.Level} · {Texts.SideName(c.Side)}";
        }
        else
        {
            _preview.Show(SelectedClass, SelectedSide, SelectedBody);
            // A new character is previewed bare, with no armor and empty weapon slots.
            _preview.SetArmor(ArmorLook.None, null);
            _preview.SetGear();
            var name = _name.Text.Trim();
            // A trimmed, non-empty name becomes the caption; otherwise the new-character title is
            // shown.
            _caption.Text = name.Length > 0 ? name : Texts.CharNewTitle;
            _captionSub.Text = $"{Texts.ClassName(SelectedClass)} · {Texts.BodyName(SelectedBody)} · {Texts.SideName(SelectedSide)}";
        }
    }

    private bool ValidateName()
    {
        var name = _name.Text.Trim();
        var problem = Texts.CharNameProblem(name);
        // There are three outcomes. An empty name shows a neutral hint with the length limits, a
        // problem reported by Texts shows as an error, and anything else shows the OK text in the
        // OK color.
        if (name.Length == 0)
            Ui.SetStatus(_nameHint, $"{NameRules.CharacterNameMin}–{NameRules.CharacterNameMax} harf; boşluk, rakam ve işaret olmaz.");
        else if (problem != null)
            Ui.SetStatus(_nameHint, problem, true);
        else
        {
            _nameHint.Text = Texts.CharNameOk;
            _nameHint.AddThemeColorOverride("font_color", Ui.Ok);
        }
        // Refreshes the preview whenever the form is what it shows, so the caption follows the
        // typed name.
        if (_previewForm || _characters.Length == 0) UpdatePreview();
        // The name passes only if it is non-empty, Texts reports no problem and NameRules also
        // accepts it.
        return name.Length > 0 && problem == null && NameRules.IsValidCharacterName(name);
    }

    private void UpdateButtons()
    {
        // Enter needs a selected row and no pending request.
        _enter.Disabled = _waiting || _list.GetSelectedItems().Length == 0;
        // At three characters the Create button is disabled, and its tooltip shows the
        // too_many_characters error text.
        bool full = _characters.Length >= 3;
        _create.Disabled = _waiting || full;
        _create.TooltipText = full ? Texts.ErrorCode("too_many_characters") : "";
        _slots.Text = Texts.CharSlots(_characters.Length);
    }

    public void OnMessage(IMessage message)
    {
        switch (message)
        {
            // The list reply clears the wait, fills the list, sets the status and hands off to
            // AutoStep. It returns early because SetCharacters has already refreshed the buttons.
            case CharacterList list:
                _waiting = false;
                SetCharacters(list.Characters);
                Ui.SetStatus(_status, list.Characters.Length == 0
                    ? Texts.CharEmpty
                    : Texts.CharChoose);
                AutoStep();
                return;
            // On success the new character is appended locally instead of requesting the list
            // again. Its row is the last one, so it is selected over the row 0 that SetCharacters
            // picked. The name field is then cleared and re-validated to reset the hint.
            case CreateCharacterResult { Ok: true, Character: { } created }:
                _waiting = false;
                SetCharacters(_characters.Append(created).ToArray());
                _list.Select(_characters.Length - 1);
                _previewForm = false;
                UpdatePreview();
                _name.Text = "";
                ValidateName();
                Ui.SetStatus(_status, $"{created.Name} oluşturuldu. Oyuna girmek için \"Oyuna gir\".");
                Net.I.AutoTest?.Log("Karakter oluşturuldu: " + created.Name);
                // Under AutoTest the new character enters the world at once.
                if (Net.I.AutoTest != null) Select(created);
                break;
            // Any other create result, including Ok without a Character, is treated as a failure.
            // Name errors are repeated under the name field.
            case CreateCharacterResult failed:
            {
                _waiting = false;
                string detail = Texts.ErrorCode(failed.Error);
                Ui.SetStatus(_status, detail, true);
                if (failed.Error is ("name_taken" or "invalid_name")) Ui.SetStatus(_nameHint, detail, true);
                Net.I.AutoTest?.Finish(false, "karakter oluşturulamadı: " + failed.Error);
                break;
            }
            case ErrorMessage error:
                _waiting = false;
                Ui.SetStatus(_status, Texts.ErrorCode(error.Code), true);
                Net.I.AutoTest?.Finish(false, "sunucu hatası: " + error.Code + " " + error.Message);
                break;
            // Messages this screen does not handle are ignored without touching the buttons.
            default:
                return;
        }
        // Every handled case except the list reply ends here so that button states follow the
        // cleared wait.
        UpdateButtons();
    }

    private void SetCharacters(CharacterSummary[] characters)
    {
        _characters = characters;
        _list.Clear();
        foreach (var c in characters)
            _list.AddItem($"{c.Name}\n{Texts.ClassName(c.Class)} · Sv {c.Level} · {Texts.SideName(c.Side)}");
        // Row 0 is selected by default. An empty list puts the preview into form mode, since there
        // is nothing to show.
        if (characters.Length > 0) _list.Select(0);
        _previewForm = characters.Length == 0;
        UpdatePreview();
        UpdateButtons();
        // Runs last so the name hint is current; it also refreshes the preview again if the form
        // is now driving it.
        ValidateName();
    }

    private void OnCreate()
    {
        // Blocks a second submission while a request is pending.
        if (_waiting) return;
        if (!ValidateName())
        {
            // An invalid name sets an error status and returns focus to the field instead of
            // sending.
            Ui.SetStatus(_status, Texts.ErrorCode("invalid_name"), true);
            _name.GrabFocus();
            return;
        }
        // The wait is set before sending, so Create and Enter stay disabled until a
        // CreateCharacterResult or ErrorMessage clears it.
        _waiting = true;
        UpdateButtons();
        Ui.SetStatus(_status, "Karakter oluşturuluyor…");
        Net.I.Send(new CreateCharacter(_name.Text.Trim(), SelectedSide, SelectedClass, SelectedBody));
    }

    private void OnEnter()
    {
        var selected = _list.GetSelectedItems();
        // Ignored while waiting or with nothing selected; the row index is valid in _characters
        // because SetCharacters rebuilds both together.
        if (_waiting || selected.Length == 0) return;
        Select(_characters[selected[0]]);
    }

    private void Select(CharacterSummary c)
    {
        // Only the character id is sent. In this screen the wait is cleared only by an
        // ErrorMessage reply.
        _waiting = true;
        UpdateButtons();
        Ui.SetStatus(_status, c.Name + " dünyaya giriyor…");
        Net.I.Send(new SelectCharacter(c.Id));
    }

    /// <summary>Liste gelince: karakter varsa ilkini seç, yoksa formu doldurup kendisi oluştur.</summary>
    private async void AutoStep()
    {
        var at = Net.I.AutoTest;
        // Does nothing outside AutoTest. As an async void method it runs after OnMessage has
        // returned, and it can pause while screenshots are taken.
        if (at == null) return;
        at.Phase = "karakter";
        if (_characters.Length > 0)
        {
            at.Log("Mevcut karakter seçiliyor: " + _characters[0].Name);
            if (at.Screenshots) await at.Shot("22_karakter_onizleme", 1.2);
            // An existing account always enters with its first character.
            Select(_characters[0]);
            return;
        }
        // Without a configured name, a random one is built from "Duman" plus six lowercase letters
        // a–z, for example "Dumankxptqa".
        string name = at.CharacterName
            ?? "Duman" + new string(Enumerable.Range(0, 6).Select(_ => (char)('a' + Random.Shared.Next(26))).ToArray());
        at.Log("Karakter oluşturuluyor: " + name);
        _name.Text = name;
        // ClassChoice is matched case-insensitively against the enum names. FindIndex returns -1
        // when nothing matches, and a random class is used instead.
        int cls = Array.FindIndex(Classes, c => string.Equals(c.ToString(), at.ClassChoice, StringComparison.OrdinalIgnoreCase));
        SelectClass(cls >= 0 ? cls : Random.Shared.Next(Classes.Length));
        // A side choice starting with "b" selects index 1 (BozkurtBoylari); any other value
        // selects index 0.
        if (at.SideChoice is { } side)
            SelectSide(side.StartsWith("b", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
        // A body choice starting with "k" or "f" selects body 1; anything else selects body 0.
        if (at.BodyChoice is { } body)
            SelectBody(body.StartsWith("k", StringComparison.OrdinalIgnoreCase)
                       || body.StartsWith("f", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
        // The form is filled the same way a user would fill it, so the hint and the preview match
        // what gets created.
        _previewForm = true;
        ValidateName();
        UpdatePreview();
        if (at.Screenshots)
        {
            await at.Shot("02_karakter_secimi", 0.6);
            await at.Shot("22_karakter_onizleme", 0.6);
        }
        // Goes through the normal create path, so a generated or configured name that fails
        // validation stops here with an error status.
        OnCreate();
    }
}
