/*
 * Finds the script the launcher should run and a usable Python interpreter, then runs that
 * interpreter on the script with the launcher's own arguments and returns the interpreter's exit
 * code. Main first resolves the script from a fixed list of paths relative to the executable
 * directory, then asks LocatePython for an interpreter, stopping with exit code 1 and a banner if
 * either is missing. LocatePython checks an override variable, then PATH through
 * FindExecutableInPath, then common install folders, and confirms each found interpreter with
 * TestPythonUsable. Arguments are re-quoted into a single command line before the child process
 * starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace StarLauncher {
    class Program {
        static int Main(string[] args) {
            try {
                Console.OutputEncoding = Encoding.UTF8;
            } catch {
                // Some redirected or detached consoles throw on OutputEncoding changes
            }

            // 1. Determine location of star.py (or runtime file) relative to the executable directory
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            // Trailing separators are trimmed so the relative candidates in LocateStarScript are
            // joined onto a bare directory name.
            string starPyPath = LocateStarScript(exeDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            
            if (string.IsNullOrEmpty(starPyPath)) {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("============================================================");
                Console.WriteLine("⭐ Star Runtime Error: star.py entrypoint not found!");
                Console.WriteLine("============================================================");
                Console.ResetColor();
                Console.WriteLine("Searched relative to: " + exeDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                Console.WriteLine("Please ensure Star is properly installed or run 'star doctor'.");
                return 1;
            }

            // 2. Locate Python runtime
            string pythonExe = LocatePython();
            if (string.IsNullOrEmpty(pythonExe)) {
                PrintPythonNotFoundBanner();
                return 1;
            }

            // 3. Prepare arguments
            string embeddedExtraArgs = "";

            StringBuilder allArgsBuilder = new StringBuilder();
            // The script path is always quoted, so an install directory containing spaces still
            // reaches Python as one argument.
            allArgsBuilder.Append("\"").Append(starPyPath).Append("\"");
            
            if (!string.IsNullOrEmpty(embeddedExtraArgs)) {
                allArgsBuilder.Append(" ").Append(embeddedExtraArgs);
            }
            
            for (int i = 0; i < args.Length; i++) {
                allArgsBuilder.Append(" ");
                string arg = args[i];
                // Quote handling for arguments with spaces or tabs; backslashes before a quote or the closing quote are doubled
                if (arg.Contains(" ") || arg.Contains("\t") || arg.Contains("\"") || arg.Length == 0) {
                    // Each quote becomes \" and any backslashes just before it are doubled; for
                    // example x\"y becomes x\\\"y, so the child's parser reads back one backslash
                    // and a literal quote.
                    string escaped = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");
                    // Trailing backslashes are doubled so they do not escape the closing quote
                    // added here; for example a b\ becomes "a b\\", which parses back to a b\.
                    allArgsBuilder.Append("\"").Append(Regex.Replace(escaped, @"(\\+)$", "$1$1")).Append("\"");
                } else {
                    allArgsBuilder.Append(arg);
                }
            }

            // 4. Execute Python interpreter
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = pythonExe;
            psi.Arguments = allArgsBuilder.ToString();
            // Shell execution must stay off, or the environment variables set below would not be
            // passed to the child.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = false;
            // The child inherits the caller's current directory, not the launcher's, so relative
            // paths in user arguments resolve where the user typed them.
            psi.WorkingDirectory = Environment.CurrentDirectory;
            
            // Set environment variables for the Python runtime
            psi.EnvironmentVariables["PYTHONUTF8"] = "1";
            psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, giving "64" or "32".
            psi.EnvironmentVariables["STAR_LAUNCHER_BITNESS"] = (IntPtr.Size * 8).ToString();
            psi.EnvironmentVariables["STAR_LAUNCHER_TYPE"] = "PE_NATIVE";

            try {
                using (Process p = Process.Start(psi)) {
                    if (p == null) {
                        Console.Error.WriteLine("[Star Error] Failed to start Python runtime process.");
                        return 1;
                    }
                    // The launcher blocks until Python exits and then returns its exit code, so
                    // callers see the script's status as the launcher's own.
                    p.WaitForExit();
                    return p.ExitCode;
                }
            } catch (Exception ex) {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Error.WriteLine("[Star Launcher Error] " + ex.Message);
                Console.ResetColor();
                return 1;
            }
        }

        /// <summary>
        /// Locate star.py relative to the executable directory.
        /// Checks standard wrapper layout (..\star.py) and direct layouts.
        /// </summary>
        private static string LocateStarScript(string exeDir) {
            // Order matters: the first candidate that exists wins, so a star.py beside the
            // executable takes precedence over the parent directory and the runtime files.
            string[] candidates = new[] {
                Path.Combine(exeDir, "star.py"),            // Direct co-located copy
                Path.Combine(exeDir, "..\\star.py"),         // Standard wrapper layout: star.py in the parent directory
                Path.Combine(exeDir, "..\\lib\\star\\runtime\\runtime.starb"), 
                Path.Combine(exeDir, "..\\lib\\star\\runtime\\engine.starb"),
                Path.Combine(exeDir, "lib\\star\\runtime\\runtime.starb"),
                Path.Combine(exeDir, "..\\..\\lib\\star\\runtime\\runtime.starb"),
                Path.Combine(exeDir, "..\\..\\star.py"),
            };

            foreach (string candidate in candidates) {
                try {
                    // GetFullPath collapses the .. segments so the returned path is absolute; a
                    // candidate that throws here is skipped instead of aborting the search.
                    string path = Path.GetFullPath(candidate);
                    if (File.Exists(path)) {
                        return path;
                    }
                } catch { }
            }
            return null;
        }

        /// <summary>
        /// Locate a working Python 3 installation on the Windows system.
        /// </summary>
        private static string LocatePython() {
            // 1. Check explicit override environment variable first
            string explicitPython = Environment.GetEnvironmentVariable("STAR_PYTHON");
            // The override only has to exist; unlike the later candidates it is not run through
            // TestPythonUsable.
            if (!string.IsNullOrEmpty(explicitPython) && File.Exists(explicitPython)) {
                return explicitPython;
            }

            // 2. Try searching existing PATH first (Python Launcher py.exe)
            string launcher = FindExecutableInPath("py.exe");
            if (!string.IsNullOrEmpty(launcher) && TestPythonUsable(launcher)) {
                return launcher;
            }

            // 3. Try standard python.exe in PATH
            string python = FindExecutableInPath("python.exe");
            if (!string.IsNullOrEmpty(python) && TestPythonUsable(python)) {
                return python;
            }

            // 4. Search common default Windows installation paths for Python
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localAppData)) {
                // User-level Python installations: %LOCALAPPDATA%\Programs\Python\Python3*\python.exe
                string userPythonDir = Path.Combine(localAppData, "Programs\\Python");
                if (Directory.Exists(userPythonDir)) {
                    // Each Python3* folder is tried in the order GetDirectories returns them, and
                    // the first one whose interpreter passes the check is used.
                    foreach (string subDir in Directory.GetDirectories(userPythonDir, "Python3*")) {
                        string pythonPath = Path.Combine(subDir, "python.exe");
                        if (File.Exists(pythonPath) && TestPythonUsable(pythonPath)) {
                            return pythonPath;
                        }
                    }
                }
            }

            // System-level Python installations: C:\Program Files\Python3*\python.exe
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            if (!string.IsNullOrEmpty(programFiles) && Directory.Exists(programFiles)) {
                foreach (string subDir in Directory.GetDirectories(programFiles, "Python3*")) {
                    string pythonPath = Path.Combine(subDir, "python.exe");
                    if (File.Exists(pythonPath) && TestPythonUsable(pythonPath)) {
                        return pythonPath;
                    }
                }
            }

            // 32-bit Python installation on 64-bit systems: C:\Program Files (x86)\Python3*\python.exe
            string programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (!string.IsNullOrEmpty(programFilesX86) && Directory.Exists(programFilesX86)) {
                foreach (string subDir in Directory.GetDirectories(programFilesX86, "Python3*")) {
                    string pythonPath = Path.Combine(subDir, "python.exe");
                    if (File.Exists(pythonPath) && TestPythonUsable(pythonPath)) {
                        return pythonPath;
                    }
                }
            }

            // Alternative system paths: C:\Python3*\python.exe (legacy default)
            try {
                if (Directory.Exists("C:\\")) {
                    foreach (string subDir in Directory.GetDirectories("C:\\", "Python3*")) {
                        string pythonPath = Path.Combine(subDir, "python.exe");
                        if (File.Exists(pythonPath) && TestPythonUsable(pythonPath)) {
                            return pythonPath;
                        }
                    }
                }
            } catch { }

            // Miniconda or Anaconda in common user profile paths
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(userProfile)) {
                string[] condaPaths = new[] {
                    Path.Combine(userProfile, "miniconda3\\python.exe"),
                    Path.Combine(userProfile, "anaconda3\\python.exe")
                };
                foreach (string condaPath in condaPaths) {
                    if (File.Exists(condaPath) && TestPythonUsable(condaPath)) {
                        return condaPath;
                    }
                }
            }

            // Null tells Main to print the missing-Python banner and exit with 1.
            return null;
        }

        /// <summary>
        /// Returns the first existing file named exeName in a PATH directory, scanning in PATH
        /// order; it checks existence only, and callers test usability.
        /// </summary>
        private static string FindExecutableInPath(string exeName) {
            string path = Environment.GetEnvironmentVariable("PATH");
            if (string.IsNullOrEmpty(path)) return null;

            // PATH entries are split on ';' and trimmed, and empty entries from doubled or
            // trailing separators are skipped.
            string[] dirs = path.Split(';');
            foreach (string dir in dirs) {
                string cleaned = dir.Trim();
                if (string.IsNullOrEmpty(cleaned)) continue;
                
                // Skip Windows Store app aliases which point to fake python shims redirecting to Store
                if (cleaned.IndexOf("WindowsApps", StringComparison.OrdinalIgnoreCase) >= 0) {
                    continue;
                }

                // Combine or File.Exists may throw on a malformed PATH entry; the entry is then
                // ignored.
                try {
                    string exePath = Path.Combine(cleaned, exeName);
                    if (File.Exists(exePath)) {
                        return exePath;
                    }
                } catch { }
            }
            return null;
        }

        /// <summary>
        /// Verifies that a candidate Python path is actually executable and functional (not Windows Store sandbox shim).
        /// </summary>
        private static bool TestPythonUsable(string pythonPath) {
            try {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = pythonPath;
                psi.Arguments = "-c \"import sys; sys.exit(0)\"";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                
                using (Process p = Process.Start(psi)) {
                    // If the process has not exited within 3 seconds, reading ExitCode throws and
                    // the catch below reports the candidate as unusable.
                    p.WaitForExit(3000); // Fast 3s check timeout
                    return p.ExitCode == 0;
                }
            } catch {
                // Any start failure, such as a missing or non-executable file, also counts as
                // unusable.
                return false;
            }
        }

        /// <summary>
        /// Prints a friendly error banner if Python is missing.
        /// </summary>
        private static void PrintPythonNotFoundBanner() {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("============================================================");
            Console.WriteLine("⭐ STAR PROGRAMMING LANGUAGE (v1.2.0)");
            Console.WriteLine("============================================================");
            // Colors are switched and reset between lines so the error stands out and the console
            // is back to its default color for whatever the caller prints next.
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("[ERROR] Python 3 runtime (64-bit or 32-bit) was not detected!");
            Console.ResetColor();
            Console.WriteLine();
            Console.WriteLine("Star requires Python 3.10+ (x64 or x86) to execute.");
            Console.WriteLine("Please install Python using one of the following methods:");
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine("  1. Via Windows Package Manager (Recommended):");
            Console.WriteLine("     winget install Python.Python.3.12");
            Console.WriteLine();
            Console.WriteLine("  2. Direct Official Installer:");
            Console.WriteLine("     https://www.python.org/downloads/");
            Console.ResetColor();
            Console.WriteLine("============================================================");
        }
    }
}
