using System.Runtime.CompilerServices;

namespace FenviVo.Tests;

internal static class TestEnv
{
    /// <summary>HOME and the config folder point at a temp folder: Inbox and settings.json never touch the user's.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var home = NewDir();
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
    }

    public static string NewDir() => Directory.CreateTempSubdirectory("fenvivo-").FullName;

    /// <summary>Links stubs/NAME into a new folder of its own, so its state files are this test's alone.</summary>
    public static string LinkStub(string name, out string dir)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "FenviVo.slnx")))
            root = Path.GetDirectoryName(root)!;
        dir = NewDir();
        var link = Path.Combine(dir, name);
        File.CreateSymbolicLink(link, Path.Combine(root, "stubs", name));
        return link;
    }
}
