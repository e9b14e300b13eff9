/*
 * Draws a skill's square icon on a book card and starts drags from it. The constructor looks up
 * the skill's texture once. When there is no texture, a centred letter label fills the control,
 * and _Draw paints only the slot frame beneath it. Dragging an unlocked skill hands out a string
 * id.
 */
using System;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>Kitap kartının simgesi: harfli boş yuva üzerine becerinin gerçek
/// simgesini çizer; sürükleyince de o.</summary>
public partial class SkillBookIcon : Control
{
    private readonly SkillInfo _skill;
    private readonly SkillBook _book;
    private readonly Texture2D _tex; // beceri simgesi; yoksa harf gösterilir

    public SkillBookIcon(SkillInfo s, SkillBook book)
    {
        _skill = s; _book = book; _tex = Icons.Skill(s.Id);
        CustomMinimumSize = new Vector2(HudStyle.Px(56), HudStyle.Px(56));
        // Pass lets the parent card also receive clicks and double-clicks that land on the icon.
        MouseFilter = MouseFilterEnum.Pass;
        if (_tex is null)
        {
            var letter = HudStyle.Text(SkillSlot.IconText(s.Name), 15, new Color("f3d58a"), 4);
            letter.HorizontalAlignment = HorizontalAlignment.Center;
            letter.VerticalAlignment = VerticalAlignment.Center;
            letter.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(letter);
        }
    }

    public SkillBookIcon() : this(new SkillInfo("", "", "", SkillTarget.Self, 0f, 0, 0f, 0f, 0f, 1,
        false, Array.Empty<SkillEffectInfo>(), 0f, false, false), null) { }

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        // Locked skills get the darker frame, and their texture is dimmed to 40% grey below.
        DrawStyleBox(HudStyle.SlotFlat(_skill.Locked ? HudStyle.BronzeDark : HudStyle.Bronze), r);
        if (_tex is not null)
            DrawTextureRect(_tex, r.Grow(-3), false,
                _skill.Locked ? new Color(0.4f, 0.4f, 0.4f) : Colors.White);
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        // An empty Variant starts no drag, so locked skills cannot be dragged.
        if (_skill.Locked) return default;
        SetDragPreview(new TextureRect
        {
            Texture = _tex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            Size = new Vector2(36, 36), StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        });
        // The drag data is "skill-" followed by the id. The preview stays 36x36, unscaled by
        // HudStyle.Px.
        return "skill-" + _skill.Id;
    }
}
