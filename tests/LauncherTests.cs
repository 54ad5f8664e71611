using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Trp5Hotfix.Tests
{
    // Starts the built Trp5Hotfix.exe as its users do, on copies of the stand-in game in stubs/game.
    public class LauncherTests : IDisposable
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Launcher = Path.Combine(Bin, "Trp5Hotfix.exe");
        /// <summary>
        /// Climbs four folders from the output folder to reach stubs/game, so it depends on the
        /// build output layout.
        /// </summary>
        private static readonly string Game = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs/game"));
        /// <summary>
        /// Runs in the static initializer, so a missing or unloadable launcher fails every test in
        /// the class.
        /// </summary>
        private static readonly Type Program = Assembly.LoadFrom(Launcher).GetType("Trp5Hotfix.Program");

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own root, which is
        /// created only when a test first needs it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "trp5-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Guarded because a test may never create root, and the recursive delete also removes
            // copied games and registry files.
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        private string CopyGame(string name)
        {
            string folder = Path.Combine(root, name);
            Directory.CreateDirectory(folder);
            // Copies only top-level files, not subfolders.
            foreach (string file in Directory.GetFiles(Game))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            return folder;
        }

        // A path that shows a message box blocks, so every run is killed past its timeout.
        private static int Run(string exe, string arguments, string workingDirectory, params string[] environment)
        {
            var info = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, WorkingDirectory = workingDirectory };
            // Environment is read as name/value pairs, name at even index and value after it, so
            // it must hold an even count.
            for (int i = 0; i < environment.Length; i += 2) info.EnvironmentVariables[environment[i]] = environment[i + 1];
            using (Process process = Process.Start(info))
            {
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException(exe + " " + arguments + " did not exit");
                }
                return process.ExitCode;
            }
        }

        // The launcher returns before the stand-in game writes its line.
        private static void AssertGameStarted(string folder)
        {
            string log = Path.Combine(folder, "started.txt");
            // Polls up to 100 times at 100 ms, about ten seconds; if the file never appears,
            // ReadAllText throws and the test fails.
            for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
            Assert.Contains("started in " + folder, File.ReadAllText(log));
        }

        private static object Call(string method, string argument)
        {
            // Static, non-public methods taking one string are looked up; exceptions they throw
            // arrive wrapped by Invoke.
            return Program.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { argument });
        }

        [Theory]
        [InlineData("exe path")]
        [InlineData("folder")]
        [InlineData("own folder")]
        public void FindsAndStartsTheGame(string how)
        {
            string folder = CopyGame("Tropico 5");
            string launcher = Launcher, argument = "";
            if (how == "exe path") argument = "\"" + Path.Combine(folder, "Tropico5.exe") + "\"";
            if (how == "folder") argument = "\"" + folder + "\"";
            // Here no argument is passed and the working directory stays root, so the launcher's
            // own location is what leads it to the game.
            if (how == "own folder") File.Copy(Launcher, launcher = Path.Combine(folder, "Trp5Hotfix.exe"));

            Assert.Equal(0, Run(launcher, argument, root));
            AssertGameStarted(folder);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Game, "AppData.exe")), File.ReadAllBytes(Path.Combine(folder, "AppData.exe")));
        }

        // The registry stand-in in stubs/ answers from REGISTRY_FILE; the code asks for the Uninstall
        // key as SOFTWARE\... and as Software\..., so the file spells it once only.
        [Theory]
        [InlineData("Uninstall\\Tropico5\\UninstallString", "\"{0}/unins000.exe\"")]
        [InlineData("App Paths\\Tropico5.exe\\", "{0}/Tropico5.exe")]
        [InlineData("Uninstall\\Tropico5\\DisplayIcon", "{0}/Tropico5.exe")]
        public void FindsTheGameInTheRegistry(string value, string data)
        {
            string folder = CopyGame("Tropico 5");
            string registry = Path.Combine(root, "registry.txt");
            // One key=value line is written, with {0} replaced by the game folder, e.g. a quoted
            // path to unins000.exe in it.
            File.WriteAllText(registry, "HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\" + value + "=" + string.Format(data, folder) + "\n");

            // No argument and root as working directory leave the registry file as the only way to
            // the game.
            Assert.Equal(0, Run(Launcher, "", root, "LD_LIBRARY_PATH", Path.Combine(Game, "../lib"), "REGISTRY_FILE", registry));
            AssertGameStarted(folder);
        }

        [Theory]
        [InlineData("AppData.exe", 0)]
        [InlineData("Tropico5.exe", 1)]
        public void HotfixModeOverwritesOnlyAppData(string target, int exitCode)
        {
            string file = Path.Combine(CopyGame("game"), target);
            byte[] before = File.ReadAllBytes(file);
            byte[] embedded;
            using (var stream = Program.Assembly.GetManifestResourceStream("Trp5Hotfix.AppData.exe"))
            using (var reader = new BinaryReader(stream))
            {
                embedded = reader.ReadBytes((int)stream.Length);
            }

            Assert.Equal(exitCode, Run(Launcher, "hotfix \"" + file + "\"", root));
            // Success means the file now equals the embedded AppData.exe; failure (exit 1) means
            // it is untouched.
            Assert.Equal(exitCode == 0 ? embedded : before, File.ReadAllBytes(file));
        }

        [Fact]
        public void Md5FileGivesLowercaseHex()
        {
            Directory.CreateDirectory(root);
            string file = Path.Combine(root, "abc");
            File.WriteAllText(file, "abc");
            // The MD5 of the three bytes "abc", as 32 lowercase hex digits.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Call("Md5File", file));
        }

        [Fact]
        public void ValidateNeedsAppDataBesideTheGame()
        {
            string folder = CopyGame("game");
            File.Delete(Path.Combine(folder, "AppData.exe"));
            // With AppData.exe removed from beside Tropico5.exe, Validate returns null.
            Assert.Null(Call("Validate", Path.Combine(folder, "Tropico5.exe")));
        }
    }
}
