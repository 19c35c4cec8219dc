using System.IO.Compression;
using System.Security.Cryptography;

namespace Updater.Tests;

public class UpdaterTests
{
    [Fact]
    public void Zip_replaces_the_target_files_and_a_bad_zip_leaves_them()
    {
        var root = Directory.CreateTempSubdirectory("update").FullName;
        string target = Path.Combine(root, "app"), package = Path.Combine(root, "package");
        foreach (var (folder, text) in new[] { (target, "old"), (package, "new") })
        {
            Directory.CreateDirectory(Path.Combine(folder, "drivers"));
            File.WriteAllText(Path.Combine(folder, "BelvoVik.exe"), text);
            File.WriteAllText(Path.Combine(folder, "drivers", "WinDivert.dll"), text);
        }
        var zip = Path.Combine(root, "update.zip");
        ZipFile.CreateFromDirectory(package, zip);
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(zip)));
        string[] Texts() => [File.ReadAllText(Path.Combine(target, "BelvoVik.exe")), File.ReadAllText(Path.Combine(target, "drivers", "WinDivert.dll"))];

        // No --pid and no --restart: nothing to wait for, and the client is not started.
        Assert.NotEqual(0, PelviLinUpdater.Program.Main(["--zip", zip, "--target", target, "--sha256", new string('0', 64)]));
        Assert.NotEqual(0, PelviLinUpdater.Program.Main(["--zip", zip + ".gone", "--target", target, "--sha256", sha256]));
        Assert.Equal(["old", "old"], Texts());

        Assert.Equal(0, PelviLinUpdater.Program.Main(["--zip", zip, "--target", target, "--sha256", sha256]));
        Assert.Equal(["new", "new"], Texts());
    }
}
