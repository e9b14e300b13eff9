/*
 * Draws an arrow centred in the control and rotated by Angle, as a translucent black shape with a
 * smaller coloured copy on top.
 */
using System.Linq;
using Godot;

namespace Evvelia.Client;

public partial class DirArrow : Control
{
	private float _angle;

	public float Angle
	{
		get => _angle;
		set
		{
			// Changes under 0.01 skip the redraw.
			if (Mathf.Abs(value - _angle) < .01f)
				return;
			_angle = value;
			QueueRedraw();
		}
	}

	public Color Color { get; set; } = new Color("9fd8ff");

	public override void _Draw()
	{
		var c = Size / 2;
		var r = Mathf.Min(Size.X, Size.Y) / 2;
		// Maps unit coordinates, with (0,-1) as the tip, to pixels: it rotates them by _angle
		// radians and scales them by half the shorter side.
		Vector2 Pl(float x, float y) => c + new Vector2(x, y).Rotated(_angle) * r;

		var arrow = new[]
		{
			Pl(0, -1),
			Pl(.7f, .75f),
			Pl(0, .35f),
			Pl(-.7f, .75f)
		};

		DrawColoredPolygon(arrow, new Color(0, 0, 0, .6f));
		DrawColoredPolygon(arrow.Select(p => c + (p - c) * .8f).ToArray(), Color);
	}
}
