// Stand-in for the Godot engine API (Godot 4 C#): EulerOrder, the axis order of Euler angles.
namespace Godot;

public enum EulerOrder : long
{
    Xyz = 0,
    Xzy = 1,
    Yxz = 2,
    Yzx = 3,
    Zxy = 4,
    Zyx = 5,
}
