/*
 * Declares separate music and ambient mood enums, each starting with None at zero.
 */
using Godot;

namespace Evvelia.Client
{
    public enum MusicMood
    {
        None,
        Menu,
        Day,
        Night,
        Erlik,
        Dungeon,
        War,
        Yayla,
        YaylaNight,
        Yalmavuz,
    }

    /// <summary>
    /// Names shared with MusicMood hold different numbers here, such as Erlik at 3 instead of 4.
    /// </summary>
    public enum AmbientMood
    {
        None,
        SteppeDay,
        SteppeNight,
        Erlik,
        Cave,
        Yayla,
        YaylaNight,
    }
}
