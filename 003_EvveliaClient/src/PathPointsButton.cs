using System;
using System.Collections.Generic;
using Godot;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>The Yol button on the world: a gold-ringed, pulsing marker with the count of
/// free path points.</summary>
public partial class PathPointsButton : Button
{
    private int _free;
    private float _t;

    public PathPointsButton()
    {
        Text = "Yol";
        Name = "YolDugmesi";
        FocusMode = FocusModeEnum.None;
        CustomMinimumSize = new Vector2(44, 28);
        AddThemeFontSizeOverride("font_size", 14);
        SetFree(0);
    }

    public int FreePoints => _free;

    public void SetFree(int free)
    {
        // Negative counts are clamped to zero, so the badge and tooltip never show a negative
        // number.
        _free = Mathf.Max(0, free);
        TooltipText = "Yol dalları (" + Keybinds.Label(GameAction.Paths) + ")" + (_free > 0 ? $": {_free} boşta puan" : "");
        // Per-frame processing runs only while points are free. The pulse stops and the badge is
        // skipped once the count reaches zero.
        SetProcess(_free > 0);
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_free <= 0) return;
        // The pulse runs from 0 to 1 about 0.64 times a second (4 rad/s), so the ring grows by 1
        // to 2 px and its alpha moves between 0.4 and 0.8.
        float pulse = 0.5f + 0.5f * Mathf.Sin(_t * 4f);
        DrawRect(new Rect2(Vector2.Zero, Size).Grow(1f + pulse), new Color(HudStyle.GoldBright, 0.4f + 0.4f * pulse), false, 2f);
        var c = new Vector2(Size.X - 2f, 3f);
        DrawCircle(c, 8f, HudStyle.Ember);
        DrawArc(c, 8f, 0f, Mathf.Tau, 20, HudStyle.GoldBright, 1.2f, true);
        var font = ThemeDB.FallbackFont;
        // Two digits would overflow the 8 px badge, so counts of 10 and more are shown as "9+".
        string s = _free > 9 ? "9+" : _free.ToString(System.Globalization.CultureInfo.InvariantCulture);
        float w = font.GetStringSize(s, fontSize: 11).X;
        DrawString(font, c + new Vector2(-w / 2f, 4f), s, fontSize: 11, modulate: Colors.White);
    }
}

/// <summary>What a branch button can say for itself: the local string that explains what
/// one rank is worth, since "50" alone says nothing to a player reading the button.</summary>
public static class PathTexts
{
    /// <summary>Rank numbers in a Yol's effect line carry a comma decimal ("%2,5").</summary>
    private static readonly System.Text.RegularExpressions.Regex Number =
        new(@"(\d+(?:,\d+)?)", System.Text.RegularExpressions.RegexOptions.Compiled);
    /// <summary>
    /// Turkish culture makes the comma the decimal separator, so "2,5" parses as 2.5 and a result
    /// such as 7.5 is written back as "7,5".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Tr = new("tr-TR");

    /// <summary>What a node's effect line comes to at a given rank, as full lines. A node's
    /// <c>Description</c> leaves the per-rank figure to this screen ("… power.") so it can
    /// also show, for as many points as the player has put in, what those points already
    /// come to.</summary>
    public static IEnumerable<(string Text, Color Color)> EffectLines(PathNodeInfo n, int rank)
    {
        // Everything after the marker is the clause that gets scaled. Without the marker the whole
        // description comes back as a single line with no rank figures.
        int i = n.Description.IndexOf("Rütbe başına ", StringComparison.Ordinal);
        if (i < 0) { yield return (n.Description, HudStyle.TextLight); yield break; }
        var clause = n.Description[(i + "Rütbe başına ".Length)..];
        yield return ("Rütbe başına: " + clause, HudStyle.Muted);
        // The current-rank line appears only once a point is spent, and the next-rank line only
        // below MaxRank. At rank 0 the player sees the next rank, and at max rank only the current
        // one.
        if (rank > 0) yield return ($"Şu an ({rank}/{n.MaxRank}): {Scale(clause, rank)}", HudStyle.Good);
        if (rank < n.MaxRank) yield return ($"Sonraki rütbe ({rank + 1}/{n.MaxRank}): {Scale(clause, rank + 1)}", HudStyle.GoldText);
    }

    /// <summary>Every number in a rank clause, times a rank: "%2,5" at rank 2 → "%5".</summary>
    public static string Scale(string clause, int k) =>
        Number.Replace(clause, m => (double.Parse(m.Value, Tr) * k).ToString("0.##", Tr));

    /// <summary>Server error codes in the player's language.</summary>
    public static string Error(string code) => code switch
    {
        "unknown_path" => "Bu Yol senin sınıfının değil.",
        "low_level" => "Yol 10. seviyede seçilir.",
        "already_chosen" => "Yolunu zaten seçtin (değiştirmek için sıfırla).",
        "no_path" => "Önce bir Yol seç.",
        "unknown_node" => "Bu düğüm senin Yolunda yok.",
        "no_points" => "Boşta Yol puanı yok.",
        "max_rank" => "Bu düğüm en yüksek rütbede.",
        "tier_locked" => "Bu kat için Yoluna daha çok puan harcamalısın.",
        "requires" => "Önce gereken düğümü al.",
        "too_far" => ResetWhere,
        "nothing_to_reset" => "Sıfırlanacak Yol yok.",
        "no_gold" => "Akçe yetersiz.",
        "dead" => "Ölüyken yapılamaz.",
        _ => "Yol isteği reddedildi.",
    };

    public const string ResetWhere = "Yol, bir tüccarın ya da görev verenin yanında (5 m) sıfırlanır.";
}
