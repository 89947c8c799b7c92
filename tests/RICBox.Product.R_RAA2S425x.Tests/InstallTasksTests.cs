/*
 * Runs the RbpacHost entry point with the RbpacMain target twice against a temporary root,
 * checking that it installs the plugin, builds a venv in which the driver imports, and that a
 * second run removes files left by the first. The contents folder is assembled first from the
 * driver package on the first PYTHONPATH entry and the plugin assembly.
 */
using System.Diagnostics;
using System.Reflection;

namespace RICBox.Product.R_RAA2S425x.Tests;

public class InstallTasksTests
{
    [Fact]
    public void RbpacMain_installs_the_plugin_and_its_venv_and_a_second_run_cleans_what_the_first_made()
    {
        var root = Directory.CreateTempSubdirectory("rbpac-").FullName;
        var contents = Path.Combine(root, "contents");
        // Split(':') takes the first entry of a Unix-style path list, where the driver package is
        // expected.
        var driver = Path.Combine(Environment.GetEnvironmentVariable("PYTHONPATH").Split(':')[0], "r_drv_raa2s425x");
        // __pycache__ files are skipped, so only the package's own files go into contents.
        foreach (var file in Directory.GetFiles(driver, "*", SearchOption.AllDirectories).Where(f => !f.Contains("__pycache__")))
        {
            var target = Path.Combine(contents, "r_drv_raa2s425x", Path.GetRelativePath(driver, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(contents, "RICBox.Product.R_RAA2S425x.dll"));
        object[] args = { new[] { "--target=RbpacMain", $"--plugins={root}/plugins", $"--venvs={root}/venvs", $"--contents={contents}" } };
        // The entry point is invoked by reflection with the arguments wrapped in one object[]
        // element, as a Main(string[]) call needs; it returns the exit code.
        var updater = Assembly.Load("RbpacHost").EntryPoint;

        Assert.Equal(0, updater.Invoke(null, args));
        var plugin = Path.Combine(root, "plugins", "R_RAA2S425x");
        Assert.True(File.Exists(Path.Combine(plugin, "RICBox.Product.R_RAA2S425x.dll")));
        Assert.True(File.Exists(Path.Combine(plugin, "r_drv_raa2s425x", "fields.json")));
        // Exactly one venv named RAA2S425x-* must exist; its suffix is not checked.
        var venv = Assert.Single(Directory.GetDirectories(Path.Combine(root, "venvs"), "RAA2S425x-*"));
        var python = new ProcessStartInfo(Path.Combine(venv, "bin", "python"), "-c \"import r_drv_raa2s425x.device_abstraction.raa2s425x\"");
        // PYTHONPATH is removed, so the import must succeed from the venv alone and not from the
        // test's driver tree.
        python.Environment.Remove("PYTHONPATH");
        using (var import = Process.Start(python))
        {
            import.WaitForExit();
            Assert.Equal(0, import.ExitCode);
        }

        // Stray files in the plugin and venv folders must be gone after the rerun, while the
        // venv's python remains.
        File.WriteAllText(Path.Combine(plugin, "stray.txt"), "left by the first run");
        File.WriteAllText(Path.Combine(venv, "stray.txt"), "left by the first run");
        Assert.Equal(0, updater.Invoke(null, args));
        Assert.False(File.Exists(Path.Combine(plugin, "stray.txt")));
        Assert.False(File.Exists(Path.Combine(venv, "stray.txt")));
        Assert.True(File.Exists(Path.Combine(venv, "bin", "python")));
    }
}
