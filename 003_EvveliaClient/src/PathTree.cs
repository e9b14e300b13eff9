/*
 * Builds and draws a tree of path nodes inside a Godot Control. Setup creates one PathNodeButton
 * per node of the path, Layout places them in horizontal tier bands, and _Draw paints the bands
 * and tier labels, the connectors between neighbouring tiers, and the prerequisite arrows. Layout
 * and _Draw both return early until Setup has set _path, so Setup must run first. A tier counts as
 * open only when the state's PathId matches this path and the total spent ranks reach that tier's
 * TierPoints entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client
{
    public partial class PathTree : Control
    {
        PathCatalog _cat; PathInfo _path; PathState _st;
        PathWindow _owner;
        public bool Mini { get; set; }
        readonly List<PathNodeButton> _nodes = new();
        int _spent;

        public void Setup(PathCatalog cat, PathInfo path, PathState st, int level, PathWindow owner)
        {
            _cat = cat; _path = path; _st = st; _owner = owner;
            // Sums every rank in the state. A null state gives 0, so only tiers whose cost is 0
            // can show as open.
            _spent = st == null ? 0 : st.Ranks.Sum(r => r.Rank);
            // Removes the previous buttons so that calling Setup again rebuilds the tree instead
            // of stacking a second set of buttons.
            foreach (var n in _nodes) n.QueueFree();
            _nodes.Clear();
            foreach (var nd in path.Nodes)
            {
                var nn = nd; var s = PathWindow.NodeStatus(cat, path, st, nn);
                var b = new PathNodeButton(nn, path, s, Mini, owner) { Name = "Dugum_" + nn.Id };
                _nodes.Add(b);
                AddChild(b);
            }
            // Runs the layout again whenever the control changes size.
            Resized += Layout;
            ClipContents = true;
            // Deferred so the first layout runs once the control has a size. Layout skips any
            // width under 10.
            Callable.From(Layout).CallDeferred();
        }

        public void SetSelected(string id)
        {
            foreach (var b in _nodes) b.SetSelected(b.Node.Id == id);
        }

        float LabelWidth => Mini ? 0 : HudStyle.Px(150);
        /// <summary>
        /// Falls back to 4 tiers when there is no catalog.
        /// </summary>
        int Tiers => _cat?.TierPoints.Length ?? 4;
        /// <summary>
        /// Splits the height into one equal band per tier. The Max guard avoids dividing by zero.
        /// </summary>
        float BandHeight => Size.Y / Math.Max(1, Tiers);

        void Layout()
        {
            if (_path == null || Size.X < 10) return;
            int nodeSz = Mini ? HudStyle.Px(40) : HudStyle.Px(68);
            float left = LabelWidth;
            float span = Size.X - left;
            foreach (var g in _nodes.GroupBy(n => n.Node.Tier))
            {
                var lst = g.ToList();
                // Spreads a tier's nodes evenly across the width. For example, a span of 300 with
                // 2 nodes gives a step of 100, so the centres sit at left+100 and left+200.
                float step = span / (lst.Count + 1);
                for (int i = 0; i < lst.Count; i++)
                {
                    // Tiers are 1-based. With a band height of 100, a tier 2 node is centred at y
                    // = 150.
                    var center = new Vector2(left + step * (i + 1), BandHeight * (g.Key - 0.5f));
                    lst[i].Size = new Vector2(nodeSz, nodeSz);
                    lst[i].Position = center - new Vector2(nodeSz, nodeSz) / 2f;
                }
            }
            QueueRedraw();
        }

        public override void _Draw()
        {
            if (_path == null || _cat == null) return;
            var font = ThemeDB.FallbackFont;
            int tiers = Tiers;
            for (int t = 1; t <= tiers; t++)
            {
                int need = _cat.TierPoints[t - 1];
                bool open = _st?.PathId == _path.Id && _spent >= need;
                var rect = new Rect2(0, BandHeight * (t - 1) + 2, Size.X, BandHeight - 4);
                DrawRect(rect, open ? new Color(0.2f, 0.15f, 0.08f, Mini ? 0.35f : 0.45f) : new Color(0.10f, 0.09f, 0.08f, 0.4f));
                if (t > 1) DrawLine(new Vector2(LabelWidth * 0.5f, rect.Position.Y - 2), new Vector2(Size.X - 6, rect.Position.Y - 2), new Color(HudStyle.BronzeDark, 0.7f), 1);
                if (!Mini)
                {
                    var mid = rect.Position.Y + rect.Size.Y / 2;
                    DrawString(font, new Vector2(10, mid - 4), $"{t}. kat", HorizontalAlignment.Left, -1, 13, open ? HudStyle.GoldBright : HudStyle.Muted);
                    // With a cost of 10 and 4 points spent, the label reads "10 puan · 6 kaldı".
                    string need2 = need == 0 ? "açık" : (open ? $"✓ {need} puan" : $"{need} puan · {Math.Max(0, need - _spent)} kaldı");
                    DrawString(font, new Vector2(10, mid + 14), need2, HorizontalAlignment.Left, LabelWidth - 14, 10, open ? HudStyle.Gold : HudStyle.Muted);
                }
            }
            var byTier = _nodes.GroupBy(n => n.Node.Tier).ToDictionary(g => g.Key, g => g.ToList());
            for (int t = 1; t < tiers; t++)
            {
                if (!byTier.TryGetValue(t, out var hi) || !byTier.TryGetValue(t + 1, out var lo)) continue;
                // TierPoints is 0-based, so index t holds the cost of tier t+1, the lower tier of
                // this pair.
                bool open = _st?.PathId == _path.Id && _spent >= _cat.TierPoints[t];
                var hiC = Center(hi); var loC = Center(lo);
                var col = open ? new Color(HudStyle.Gold, 0.85f) : new Color(HudStyle.BronzeDark, 0.9f);
                // Each node drops a vertical stub to the midpoint between the two tiers' average
                // centres. A horizontal bar then spans the outermost node centres.
                foreach (var n in hi) DrawLine(Bottom(n), new Vector2(Bottom(n).X, (hiC.Y + loC.Y) / 2), col, 2);
                foreach (var n in lo) DrawLine(Top(n), new Vector2(Top(n).X, (hiC.Y + loC.Y) / 2), col, 2);
                var xs = hi.Concat(lo).Select(n => n.Position.X + n.Size.X / 2).ToList();
                DrawLine(new Vector2(xs.Min(), (hiC.Y + loC.Y) / 2), new Vector2(xs.Max(), (hiC.Y + loC.Y) / 2), col, 2);
            }
            // ön-koşul okları
            foreach (var n in _nodes)
            {
                if (n.Node.Requires == null) continue;
                // The prerequisite is looked up by Id. An id with no matching button is skipped.
                var req = _nodes.FirstOrDefault(x => x.Node.Id == n.Node.Requires);
                if (req == null) continue;
                var a = req.Position + req.Size / 2; var b = n.Position + n.Size / 2;
                var dir = (b - a).Normalized();
                // Pulls both ends out of the buttons by 0.55 of their width, so the arrow begins
                // and ends just outside the button edges.
                var p1 = a + dir * req.Size.X * 0.55f; var p2 = b - dir * n.Size.X * 0.55f;
                bool done = req.Status.Rank > 0;
                if (done) DrawLine(p1, p2, HudStyle.GoldBright, 3, true);
                else
                {
                    var len = p1.DistanceTo(p2);
                    // Draws a dashed line with 5-unit dashes every 9 units, clamped so no dash
                    // overshoots p2.
                    for (var s = 0f; s < len; s += 9) DrawLine(p1 + dir * s, p1 + dir * Mathf.Min(len, s + 5), HudStyle.Muted, 2);
                }
                var perp = new Vector2(-dir.Y, dir.X) * 5;
                // Draws the arrowhead as a triangle whose tip is at p2, with its base 9 units back
                // and 5 units to each side.
                DrawColoredPolygon(new[] { p2, p2 - dir * 9 + perp, p2 - dir * 9 - perp }, done ? HudStyle.GoldBright : HudStyle.Muted);
            }
        }

        /// <summary>
        /// Averages the button centres. Callers only pass groups taken from GroupBy, so the list is
        /// never empty.
        /// </summary>
        static Vector2 Center(List<PathNodeButton> l) => l.Aggregate(Vector2.Zero, (s, n) => s + n.Position + n.Size / 2) / l.Count;
        static Vector2 Top(PathNodeButton n) => n.Position + new Vector2(n.Size.X / 2, 0);
        static Vector2 Bottom(PathNodeButton n) => n.Position + new Vector2(n.Size.X / 2, n.Size.Y);
    }
}
