// Stand-in for the host's RICBox.Updater.Common (not served here): the Cake Frosting context and
// task base that the updater runs a plug-in's install tasks with. The folders come from the
// arguments --plugins, --venvs and --contents; the Python environment makes real virtual
// environments with the python3 on PATH.
using System.Diagnostics;
using Cake.Core;
using Cake.Core.IO;
using Cake.Frosting;
using ElmerexNET.Core.Plugins;
using Path = System.IO.Path;

namespace RICBox.Updater.Common
{
    public class RICBoxContext : FrostingContext
    {
        public RICBoxContext(ICakeContext context)
            : base(context)
        {
            PluginsDirectory = FileSystem.GetDirectory(Arguments.GetArgument("plugins"));
            VenvsDirectory = FileSystem.GetDirectory(Arguments.GetArgument("venvs"));
            RbpkgContentsDirectory = DirectoryPath.FromString(Arguments.GetArgument("contents")).MakeAbsolute(Environment);
            PyEnvironment = new PyEnvironment(VenvsDirectory.Path.MakeAbsolute(Environment).FullPath);
        }

        public IDirectory PluginsDirectory { get; }
        public IDirectory VenvsDirectory { get; }
        public DirectoryPath RbpkgContentsDirectory { get; }
        public PyEnvironment PyEnvironment { get; }
    }

    public abstract class RbpacTask : FrostingTask<RICBoxContext>
    {
    }

    public class PyEnvironment
    {
        private readonly string _venvsDirectory;
        private string _venvDirectory;

        public PyEnvironment(string venvsDirectory)
        {
            _venvsDirectory = venvsDirectory;
        }

        /// <summary>Makes the venv "&lt;name&gt;-&lt;Python version&gt;" in the venvs folder.</summary>
        public void CreateRICBoxVirtualEnvironment(string name, IProgress<PluginProgress> progress)
        {
            string version = Run("python3", "-c \"import sys; print('%d.%d' % sys.version_info[:2])\"").Trim();
            _venvDirectory = Path.Combine(_venvsDirectory, $"{name}-{version}");
            progress.Report(new PluginProgress($"Creating virtual environment {_venvDirectory}"));
            Run("python3", $"-m venv --without-pip \"{_venvDirectory}\"");
        }

        /// <summary>Copies the package folder from the contents folder into the venv made last.</summary>
        public void InstallRICBoxPlugin(string contentsDirectory, string packageName, IProgress<PluginProgress> progress)
        {
            string purelib = Run(Path.Combine(_venvDirectory, "bin", "python"), "-c \"import sysconfig; print(sysconfig.get_paths()['purelib'])\"").Trim();
            string source = Path.Combine(contentsDirectory, packageName);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(purelib, packageName, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
            progress.Report(new PluginProgress($"Installed {packageName} into {purelib}"));
        }

        private static string Run(string fileName, string arguments)
        {
            using Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true })!;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"{fileName} {arguments} exited with {process.ExitCode}");
            return output;
        }
    }
}
