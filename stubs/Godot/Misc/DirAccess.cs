// Stand-in for the Godot engine API (Godot 4 C#): DirAccess's static folder helpers, on the real file system.
namespace Godot;

/// <summary>Folder operations on absolute, res:// or user:// paths (resolved with
/// <see cref="ProjectSettings.GlobalizePath"/>).</summary>
public partial class DirAccess : RefCounted
{
    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try
        {
            Directory.CreateDirectory(ProjectSettings.GlobalizePath(path));
            return Error.Ok;
        }
        catch (Exception)
        {
            return Error.CantCreate;
        }
    }

}
