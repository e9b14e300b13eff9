using System;
using System.IO;
using Godot;
using Evvelia.ClientCore;

namespace Evvelia.Client;

public static class ClientSettings
{
    public const string FallbackServerUrl = "http://localhost:5121";

    private const string UserFile = "user://settings.cfg";
    private const string DefaultsFile = "res://servers.cfg";

    public static string DefaultServerUrl()
    {
        if (OS.HasFeature("template"))
        {
            // If GetDirectoryName returns null, the empty string makes Path.Combine yield just
            // "servers.cfg", a relative path.
            var beside = ReadDefault(Path.Combine(Path.GetDirectoryName(OS.GetExecutablePath()) ?? "", "servers.cfg"));
            if (beside != null) return beside;
        }
        return ReadDefault(DefaultsFile) ?? FallbackServerUrl;
    }

    private static string? ReadDefault(string path)
    {
        var cfg = new ConfigFile();
        if (cfg.Load(path) == Error.Ok)
        {
            // A missing, empty or whitespace-only entry counts as absent, so the caller moves on
            // to the next source.
            var v = cfg.GetValue("servers", "default", "").AsString().Trim();
            if (v.Length > 0) return v;
        }
        return null;
    }

    /// Kurulu istemcide sunucu.cfg içindeki adres kayıtlı ayarları geçersiz kılar.
    /// Geliştirmede dokunulmaz.
    public static string? FileServerUrl()
    {
        if (!OS.HasFeature("template")) return null;
        return ServerFile.Read(Path.Combine(Path.GetDirectoryName(OS.GetExecutablePath()) ?? "", ServerFile.FileName));
    }

    public static (string ServerUrl, string Username) Load()
    {
        // Later steps overwrite earlier ones: default, then the saved user value, then the file
        // next to the executable.
        var serverUrl = DefaultServerUrl();
        var username = "";
        var cfg = new ConfigFile();
        if (cfg.Load(UserFile) == Error.Ok)
        {
            var s = cfg.GetValue("login", "server_url", "").AsString().Trim();
            if (s.Length > 0)
                serverUrl = s;
            // The username is read only when the user file loads; otherwise it stays "".
            username = cfg.GetValue("login", "username", "").AsString().Trim();
        }

        var fileUrl = FileServerUrl();
        if (fileUrl != null) serverUrl = fileUrl;
        return (serverUrl, username);
    }

    public static void Save(string serverUrl, string username)
    {
        var cfg = new ConfigFile();
        // A failed load is ignored, so a missing file leaves cfg empty and the save creates it.
        cfg.Load(UserFile);                 // diğer bölümleri (etki…) korusun
        cfg.SetValue("login", "server_url", serverUrl);
        cfg.SetValue("login", "username", username);
        var err = cfg.Save(UserFile);
        // A failure only pushes a warning, and the caller is not told.
        if (err != Error.Ok)
            GD.PushWarning($"Ayarlar kaydedilemedi: {err}");
    }
}
