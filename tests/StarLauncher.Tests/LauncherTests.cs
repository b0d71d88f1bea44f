/*
 * Runs the installed launcher, star.dll, as a child process from a temporary work folder and
 * checks what it prints and returns. STAR_PYTHON and PATH are set for each run. xUnit builds a new
 * instance for each test, so the constructor gives every test a fresh root folder and Dispose
 * deletes it. Most tests first copy a stub star.py next to the launcher. The stub echoes the
 * interpreter, working folder, environment and arguments it was given, which the assertions then
 * match.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace StarLauncher.Tests {
    public class LauncherTests : IDisposable {
        /// <summary>
        /// A real interpreter path. Tests either pass it through STAR_PYTHON or point symbolic
        /// links at it, so any file name under test resolves to a working Python.
        /// </summary>
        private const string SystemPython = "/usr/bin/python3";
        /// <summary>
        /// The test output folder. It must hold star.dll, star.runtimeconfig.json and
        /// stubs/star.py.
        /// </summary>
        private static readonly string BuildDir = AppContext.BaseDirectory;

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens. The GUID keeps each instance's
        /// folders apart.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "star-test-" + Guid.NewGuid().ToString("N"));
        private readonly string appDir;
        private readonly string workDir;

        public LauncherTests() {
            // The launcher as installed: star.dll and its runtimeconfig in a folder of their own
            appDir = Directory.CreateDirectory(Path.Combine(root, "app")).FullName;
            workDir = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
            // Only these two files are copied, so star.py is absent until a test adds it.
            // MissingStarScriptPrintsBannerAndFails relies on that.
            foreach (string name in new[] { "star.dll", "star.runtimeconfig.json" }) {
                File.Copy(Path.Combine(BuildDir, name), Path.Combine(appDir, name));
            }
        }

        public void Dispose() {
            Directory.Delete(root, true);
        }

        private void UseStubStarScript() {
            File.Copy(Path.Combine(BuildDir, "stubs", "star.py"), Path.Combine(appDir, "star.py"), true);
        }

        /// <summary>
        /// Runs the launcher from the work folder, as a user does, with STAR_PYTHON and PATH as given.
        /// </summary>
        private (int ExitCode, string Output) RunStar(string starPython, string path, params string[] args) {
            ProcessStartInfo psi = new ProcessStartInfo();
            // DOTNET_HOST_PATH points at the running dotnet host when the test runner sets it.
            // Otherwise the bare name is used.
            psi.FileName = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
            // ArgumentList hands each entry over as a separate argument, so no quoting has to be
            // built here.
            psi.ArgumentList.Add(Path.Combine(appDir, "star.dll"));
            foreach (string arg in args) {
                psi.ArgumentList.Add(arg);
            }
            psi.WorkingDirectory = workDir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Removing the inherited value means a null starPython truly leaves STAR_PYTHON unset
            // for the launcher.
            psi.Environment.Remove("STAR_PYTHON");
            if (starPython != null) {
                psi.Environment["STAR_PYTHON"] = starPython;
            }
            // PATH is replaced, not extended. An empty string leaves nothing to find on it.
            psi.Environment["PATH"] = path;

            using (Process p = Process.Start(psi)) {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        [Fact]
        public void RunsStarScriptWithArgumentsEnvironmentAndExitCode() {
            UseStubStarScript();

            (int exitCode, string output) = RunStar(SystemPython, "", "run", "two words", "say \"hi\"", "",
                "my dir\\", "a\tb", "x\\\"y z");

            Assert.Equal(0, exitCode);
            Assert.Contains("python: " + SystemPython + "\n", output);
            Assert.Contains("cwd: " + workDir + "\n", output);
            Assert.Contains("PYTHONUTF8=1\n", output);
            Assert.Contains("PYTHONIOENCODING=utf-8\n", output);
            // IntPtr.Size is 8 in a 64-bit process, giving 64, or 4 in a 32-bit one, giving 32.
            Assert.Contains("STAR_LAUNCHER_BITNESS=" + (IntPtr.Size * 8) + "\n", output);
            Assert.Contains("STAR_LAUNCHER_TYPE=PE_NATIVE\n", output);
            Assert.Contains("arg: [run]\narg: [two words]\narg: [say \"hi\"]\narg: []\n"
                + "arg: [my dir\\]\narg: [a\tb]\narg: [x\\\"y z]\n", output);

            // star.py's own exit code is handed back
            File.WriteAllText(Path.Combine(appDir, "star.py"), "raise SystemExit(3)\n");
            Assert.Equal(3, RunStar(SystemPython, "").ExitCode);
        }

        [Fact]
        public void ChoosesFirstUsablePythonOnPathSkippingWindowsApps() {
            UseStubStarScript();
            // A working py.exe under WindowsApps, a py.exe that fails the check, then a working python.exe
            string storeDir = Directory.CreateDirectory(Path.Combine(root, "WindowsApps")).FullName;
            string brokenDir = Directory.CreateDirectory(Path.Combine(root, "broken")).FullName;
            string goodDir = Directory.CreateDirectory(Path.Combine(root, "good")).FullName;
            // The WindowsApps py.exe works, so the launcher has to skip it because of its folder,
            // not because it fails.
            File.CreateSymbolicLink(Path.Combine(storeDir, "py.exe"), SystemPython);
            string brokenPy = Path.Combine(brokenDir, "py.exe");
            File.WriteAllText(brokenPy, "#!/bin/sh\nexit 1\n");
            File.SetUnixFileMode(brokenPy, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string goodPython = Path.Combine(goodDir, "python.exe");
            File.CreateSymbolicLink(goodPython, SystemPython);

            (int exitCode, string output) = RunStar(null, storeDir + ";" + brokenDir + ";" + goodDir);

            Assert.Equal(0, exitCode);
            // The symbolic link's own path is expected, not SystemPython, which shows the link was
            // the chosen candidate.
            Assert.Contains("python: " + goodPython + "\n", output);
        }

        [Fact]
        public void MissingStarScriptPrintsBannerAndFails() {
            (int exitCode, string output) = RunStar(SystemPython, "");

            Assert.Equal(1, exitCode);
            Assert.Contains("star.py entrypoint not found", output);
            Assert.Contains("Searched relative to: " + appDir + "\n", output);
        }

        [Fact]
        public void MissingPythonPrintsBannerAndFails() {
            UseStubStarScript();

            (int exitCode, string output) = RunStar(null, Path.Combine(root, "empty"));

            Assert.Equal(1, exitCode);
            Assert.Contains("Python 3 runtime (64-bit or 32-bit) was not detected", output);
            Assert.Contains("Star requires Python 3.10+", output);
        }
    }
}
