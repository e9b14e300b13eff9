/*
 * Builds an action-bar HUD and tracks what each slot holds. It has two rows of ten slots: indexes
 * 0–9 form the larger main row, and 10–19 form the smaller row above it. An XP strip sits under
 * the main row, and two potion slots (indexes 20 and 21) sit in a panel to the right. Slot
 * contents come from Layout and are resolved through callback properties that the host assigns.
 * Slots call back into Activate, CanAccept, Drop and Clear. Each layout change is saved, then the
 * affected slots are refreshed and the second row's visibility is re-evaluated.
 */
namespace Evvelia.Client;

using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

/// <summary>İki iksir yuvası ayrı. Yuvalar taşınabilir; ek çubuk iksir çubuğunu daraltmaz (ortalı).</summary>
public partial class ActionBar : VBoxContainer
{
    /// <summary>
    /// Raised from Activate with a bar index from 0 to 19; potion indexes go to PotionActivated
    /// instead.
    /// </summary>
    public event Action<int>? Activated;
    /// <summary>
    /// The argument is true for the HP slot (index 20) and false for the MP slot (index 21).
    /// </summary>
    public event Action<bool>? PotionActivated;
    /// <summary>Oyuncu yetenek açtığında, ilk boş yuvaya yerleşen yetenek.</summary>
    public event Action<int>? SkillPlaced;
    /// <summary>
    /// If a lookup callback is left null, the slot is refreshed with a null template and a count of
    /// 0.
    /// </summary>
    public Func<string, ItemTemplateInfo?>? ItemTemplate { get; set; }
    public Func<string, int>? ItemCount { get; set; }
    public Func<int, ItemTemplateInfo?>? BagTemplate { get; set; }
    public Func<bool, ItemTemplateInfo?>? PotionTemplate { get; set; }   // hp isteme göre
    public Func<(string Id, string Name)>? MountInfo { get; set; }       // ata bin yuvası
    public int PlayerLevel { get; set; }
    public const string SkillTag = "skill-";
    public const string SlotTag = "bar-";
    public ActionBarLayout Layout { get; } = new();
    /// <summary>
    /// Row fills this array: slot idx = bar * 10 + i, so the main row uses 0–9 and the second row
    /// uses 10–19.
    /// </summary>
    private readonly ActionSlot[] _slots = new ActionSlot[20];
    /// <summary>
    /// Element 0 is the HP slot and element 1 is the MP slot; Slot maps index i ≥ 20 to element i −
    /// 20.
    /// </summary>
    private readonly ActionSlot[] _potions = new ActionSlot[2];
    private readonly Dictionary<string, SkillInfo> _skills = new();
    public const int PotionHpIndex = 20;
    public const int PotionMpIndex = 21;

    public XpStrip Xp { get; } = new() { Name = "DeneyimSeridi" };
    public static readonly int MainSize = HudStyle.Px(64);
    public static readonly int SecondSize = HudStyle.Px(52);
    public static readonly int PotionSize = HudStyle.Px(56);
    public static readonly int SlotGap = 3;
    private Control _row2Holder = null!;
    private Control _row2Panel = null!;
    private Control _leftSpacer = null!;
    private Control _potionPanel = null!;

    public ActionBar()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", HudStyle.Px(8));

        // The second row is added first, so it sits above the main row in this VBox.
        Control row2 = Row(1, SecondSize, out _);
        _row2Panel = row2;
        // A plain Control does not lay out its children, so this holder keeps the minimum size set
        // in _Ready even when the panel is hidden. Hiding the second row therefore leaves its
        // space reserved instead of shifting the main row.
        _row2Holder = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _row2Holder.AddChild(row2);
        var row2Center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        row2Center.AddChild(_row2Holder);
        AddChild(row2Center);

        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        row.AddThemeConstantOverride("separation", 0);
        // Sized in _Ready to the potion panel width plus 16px, which mirrors the 16px gap and
        // potion panel on the right and keeps the main column centred.
        _leftSpacer = new Control { MouseFilter = MouseFilterEnum.Ignore };
        row.AddChild(_leftSpacer);
        var mainColumn = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        mainColumn.AddThemeConstantOverride("separation", 3);
        mainColumn.AddChild(Row(0, MainSize, out _));
        Xp.SizeFlagsHorizontal = SizeFlags.ExpandFill;       // ana çubuğun tam genişliği
        mainColumn.AddChild(Xp);
        row.AddChild(mainColumn);
        row.AddChild(new Control { CustomMinimumSize = new Vector2(HudStyle.Px(16), 0), MouseFilter = MouseFilterEnum.Ignore });

        // ShrinkBegin keeps the potion panel at its own height, aligned to the top of the row,
        // instead of stretching down beside the XP strip.
        _potionPanel = new TrimPanel(5, 5) { Name = "IksirCubugu", SizeFlagsVertical = SizeFlags.ShrinkBegin };
        var pbox = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        pbox.AddThemeConstantOverride("separation", SlotGap);
        _potionPanel.AddChild(pbox);
        for (int k = 0; k < 2; k++)
        {
            var ps = new ActionSlot(this, PotionHpIndex + k, PotionSize) { Name = k == 0 ? "Iksir_Can" : "Iksir_Mana" };
            _potions[k] = ps;
            pbox.AddChild(ps);
        }
        row.AddChild(_potionPanel);

        AddChild(row);
    }

    public override void _Ready()
    {
        // Runs after construction, once every child exists, so the combined minimum sizes include
        // all the slots.
        _leftSpacer.CustomMinimumSize = new Vector2(_potionPanel.GetCombinedMinimumSize().X + HudStyle.Px(16), 0);
        _row2Holder.CustomMinimumSize = _row2Panel.GetCombinedMinimumSize();
        UpdateSecondBar();
    }

    private Control Row(int bar, int size, out HBoxContainer row)
    {
        var panel = new TrimPanel(5, 5) { Name = bar == 0 ? "AnaCubuk" : "UstCubuk" };
        row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", SlotGap);
        panel.AddChild(row);
        for (int i = 0; i < 10; i++)
        {
            // For example, bar 1 and i = 3 give idx 13 and the node name Yuva_14.
            int idx = bar * 10 + i;
            var s = new ActionSlot(this, idx, size) { Name = $"Yuva_{idx + 1}" };
            _slots[idx] = s;
            row.AddChild(s);
        }
        return panel;
    }

    /// <summary>
    /// Indexes are not range-checked; valid input is 0 to 21.
    /// </summary>
    public ActionSlot Slot(int i) => i < PotionHpIndex ? _slots[i] : _potions[i - PotionHpIndex];
    public ActionSlot Potion(bool hp) => _potions[hp ? 0 : 1];

    public bool SecondBarVisible => _row2Panel.Visible;

    public void UpdateSecondBar()
    {
        // Mode 1 always shows the row and mode 2 always hides it. Any other mode shows it only
        // while the layout uses it or a drag is in progress, so a drag can still target the second
        // row.
        bool show = GameSettings.SecondBarMode switch
        {
            1 => true,
            2 => false,
            _ => Layout.SecondBarUsed() || _dragging,
        };
        if (_row2Panel.Visible != show)
        {
            _row2Panel.Visible = show;
        }
    }

    public void LoadFor(long characterId)
    {
        Layout.Load(characterId);
        RefreshAll();
    }

    public void SetSkills(IReadOnlyList<SkillInfo> skills)
    {
        _skills.Clear();
        foreach (var s in skills)
        {
            // Duplicate ids keep the last entry.
            _skills[s.Id] = s;
        }
        UiIcons.KnownSkills = [.. skills.Select(s => (s.Id, s.Name))];
        // _placed collects the indexes that ApplySkills filled. The layout is saved only if it
        // changed and a character is loaded (CharacterId is not 0).
        _placed.Clear();
        if (skills.Count > 0 && Layout.ApplySkills(skills, _placed))
        {
            if (Layout.CharacterId != 0)
            {
                Layout.Save();
            }
        }
        RefreshAll();
        // Runs after RefreshAll, so each newly placed slot already shows its skill when Learned
        // and SkillPlaced fire.
        foreach (int idx in _placed)
        {
            _slots[idx].Learned();
            SkillPlaced?.Invoke(idx);
        }
    }

    public SkillInfo? Skill(string id) => _skills.GetValueOrDefault(id);

    public void RefreshAll()
    {
        for (int i = 0; i < _slots.Length; i++)
        {
            RefreshSlot(i);
        }
        RefreshPotions();
        UpdateSecondBar();
    }

    /// <summary>
    /// Refreshes only item slots and the potions, which are the only slots that depend on item
    /// counts.
    /// </summary>
    public void RefreshItems()
    {
        for (int i = 0; i < _slots.Length; i++)
        {
            if (Layout[i].Kind == ActionKind.Item)
            {
                RefreshSlot(i);
            }
        }
        RefreshPotions();
    }

    public void RefreshGeneral()
    {
        for (int i = 0; i < _slots.Length; i++)
        {
            if (Layout[i].Kind == ActionKind.General)
            {
                RefreshSlot(i);
            }
        }
    }

    public void RefreshPotions()
    {
        for (int k = 0; k < 2; k++)
        {
            // Called with true for HP (k = 0) and false for MP (k = 1). Potion slots are filled
            // from this template, not from Layout, and a null result empties the slot.
            var any = PotionTemplate?.Invoke(k == 0);
            if (any is null) { _potions[k].SetEmpty(); continue; }
            _potions[k].SetItem(new ActionRef(ActionKind.Item, any.Id), any, ItemCount?.Invoke(any.Id) ?? 0);
        }
    }

    private void RefreshSlot(int i)
    {
        var r = Layout[i];
        switch (r.Kind)
        {
            case ActionKind.Skill: _slots[i].SetSkill(r, _skills.GetValueOrDefault(r.Id)); break;
            case ActionKind.Item: _slots[i].SetItem(r, ItemTemplate?.Invoke(r.Id), ItemCount?.Invoke(r.Id) ?? 0); break;
            // When MountInfo is unset, a (null, null) tuple is passed.
            case ActionKind.General: _slots[i].SetGeneral(r, GeneralActions.Get(r.Id), MountInfo?.Invoke() ?? (null, null)); break;
            default: _slots[i].SetEmpty(); break;
        }
    }

    /// <summary>İksir yuvaları 20/21 hp/mp işlemi gönderir.</summary>
    internal void Activate(int i)
    {
        if (i == PotionHpIndex || i == PotionMpIndex) { PotionActivated?.Invoke(i == PotionHpIndex); return; }
        Activated?.Invoke(i);
    }

    /// <summary>
    /// With the bar locked, holding Shift still allows rearranging.
    /// </summary>
    internal static bool CanRearrange => !GameSettings.ActionBarLock || Input.IsKeyPressed(Key.Shift);

    internal bool CanAccept(string tag)
    {
        // Accepted tag forms are "skill-<id>", "bar-<index>", "general-<id>" for a known general
        // action, and "bag:<n>" only when that bag item is Consumable.
        if (tag.StartsWith(SkillTag, StringComparison.Ordinal) || tag.StartsWith(SlotTag, StringComparison.Ordinal)) return true;
        if (tag.StartsWith("general-", StringComparison.Ordinal) && GeneralActions.Get(tag["general-".Length..]) is not null) return true;
        if (tag.StartsWith("bag:", StringComparison.Ordinal) && int.TryParse(tag.AsSpan(4), out int bag))
        {
            var t = BagTemplate?.Invoke(bag);
            return t is not null && t.Type == ItemType.Consumable;
        }
        return false;
    }

    internal void Drop(int to, string tag)
    {
        if (tag.StartsWith(SkillTag, StringComparison.Ordinal))
        {
            var sid = tag[SkillTag.Length..];
            var info = _skills.GetValueOrDefault(sid);
            // A locked skill is ignored; an id missing from _skills is still placed.
            if (info is { Locked: true }) return;
            Layout.Set(to, new ActionRef(ActionKind.Skill, sid));
        }
        else if (tag.StartsWith("general-", StringComparison.Ordinal) && GeneralActions.Get(tag["general-".Length..]) is { } g)
        {
            Layout.Set(to, new ActionRef(ActionKind.General, g.Id));
        }
        else if (tag.StartsWith(SlotTag, StringComparison.Ordinal) && int.TryParse(tag.AsSpan(SlotTag.Length), out int from))
        {
            // "bar-3" dropped on slot 7 swaps slots 3 and 7.
            Layout.Swap(from, to);
        }
        else if (tag.StartsWith("bag:", StringComparison.Ordinal) && int.TryParse(tag.AsSpan(4), out int bag))
        {
            // The Consumable check happens in CanAccept, not here.
            var t = BagTemplate?.Invoke(bag);
            if (t is null) return;
            Layout.Set(to, new ActionRef(ActionKind.Item, t.Id));
        }
        else
        {
            // An unrecognised tag leaves the layout untouched, with no save, refresh or sound.
            return;
        }
        Layout.Save();
        RefreshAll();
        // to indexes _slots, so it is expected to be a bar slot below 20.
        _slots[to].Learned();
        Sfx.Ui("ui_click", -14f);
    }

    internal void Clear(int i)
    {
        // Potion indexes and already-empty slots are ignored without saving.
        if (i >= PotionHpIndex || Layout[i].IsEmpty) { return; }
        Layout.Set(i, ActionRef.None);
        Layout.Save();
        RefreshSlot(i);
        UpdateSecondBar();
    }

    private readonly List<int> _placed = [];

    public int PlaceInFirstEmpty(ActionRef a)
    {
        // A reference already on the bar is only highlighted, and its existing index is returned
        // with no save. When no slot is free, the result is -1.
        int existing = Layout.IndexOf(a.Kind, a.Id);
        if (existing >= 0) { _slots[existing].Learned(); return existing; }
        int idx = Layout.FirstEmpty();
        if (idx < 0) { return -1; }
        Layout.Set(idx, a);
        Layout.Save();
        RefreshSlot(idx);
        UpdateSecondBar();
        _slots[idx].Learned();
        return idx;
    }

    /// <summary>
    /// Out-of-range indexes, including the potion slots, yield an empty label.
    /// </summary>
    public string KeyLabel(int i) => i < 0 || i >= _slots.Length ? "" : _slots[i].KeyText;

    private bool _dragging;

    public override void _Notification(int what)
    {
        if (what == NotificationDragBegin) { _dragging = true; }
        else if (what == NotificationDragEnd) { _dragging = false; }
        // Only drag begin and end update slot hints and second-row visibility; every other
        // notification returns here.
        if (what != NotificationDragBegin && what != NotificationDragEnd) { return; }
        foreach (var s in _slots)
        {
            s.SetDragHint(_dragging);
        }
        UpdateSecondBar();
    }

    public void RefreshLockHint()
    {
        // Re-applies the current drag state to each bar slot without re-evaluating second-row
        // visibility.
        foreach (var s in _slots)
        {
            s.SetDragHint(_dragging);
        }
    }

    public static string SkillTooltip(SkillInfo s)
    {
        // Builds the tooltip text in this order: the name (with an unlock-level note if locked),
        // the description, one line per effect (a null Effects list counts as empty), mana and
        // meta, then the target name and movement hints.
        return $"{s.Name}{(s.Locked ? $"  ({s.UnlockLevel}. seviyede açılır)" : "")}\n{s.Description}\n\n{string.Join("\n", (s.Effects ?? Array.Empty<SkillEffectInfo>()).Select(Texts.SkillEffectLine))}\n\n" +
               $"Mana: {s.ManaCost} · {SkillCard.Meta(s)}\n" +
               $"Hedef: {Texts.SkillTargetName(s.Target)}" + Texts.SkillMoveHints(s);
    }
}
