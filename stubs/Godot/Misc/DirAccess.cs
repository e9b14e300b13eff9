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

    /// <summary>Makes one folder; its parent must exist.</summary>
    public static Error MakeDirAbsolute(string path)
    {
        var full = ProjectSettings.GlobalizePath(path).TrimEnd('/', '\\');
        if (Directory.Exists(full)) return Error.AlreadyExists;
        var parent = Path.GetDirectoryName(full);
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent)) return Error.CantCreate;
        try
        {
            Directory.CreateDirectory(full);
            return Error.Ok;
        }
        catch (Exception)
        {
            return Error.CantCreate;
        }
    }

    public static bool DirExistsAbsolute(string path) => Directory.Exists(ProjectSettings.GlobalizePath(path));

    /// <summary>Deletes a file or an empty folder.</summary>
    public static Error RemoveAbsolute(string path)
    {
        var full = ProjectSettings.GlobalizePath(path);
        try
        {
            if (File.Exists(full)) File.Delete(full);
            else if (Directory.Exists(full)) Directory.Delete(full, recursive: false);
            else return Error.Failed;
            return Error.Ok;
        }
        catch (Exception)
        {
            return Error.Failed;
        }
    }
}
