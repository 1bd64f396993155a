/*
 * Integration tests for a launcher executable. Each test builds a throwaway distribution folder,
 * copies the launcher in under a tool name with python.exe and pythonw.exe stubs, writes
 * entry-point files and Python modules, then runs the launcher with mono and compares its standard
 * output. Lay must come before Run, because Run starts the copy that Lay placed. All helpers of
 * one test instance share the dist folder, and Dispose removes it. GUI cases use files named go
 * and done to show the launcher returned before the script finished.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace PythonTools.Tests
{
    /// <summary>
    /// Each test lays a distribution folder with the built launcher copied under a package's name and
    /// stubs/python.exe and stubs/pythonw.exe, starts it with mono as a user would, and reads what the
    /// launched Python code printed or wrote.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        // Prints the arguments that the script got and whether it runs under -O.
        const string PrintArgs = "import sys\ndef main():\n    print(repr(sys.argv[1:]), sys.flags.optimize)\n";
        // Prints, waits up to 10 s for a file named go beside it, then writes one named done.
        const string GuiMain = "import os, time\ndef main():\n    print('printed')\n    here = os.path.dirname(__file__)\n"
            + "    for _ in range(100):\n        if os.path.exists(os.path.join(here, 'go')):\n            break\n"
            + "        time.sleep(0.1)\n    open(os.path.join(here, 'done'), 'w').close()\n";

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own random folder,
        /// which only Lay or Write creates.
        /// </summary>
        readonly string dist = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public void Dispose()
        {
            Directory.Delete(dist, true);
        }

        /// <summary>Copies the launcher into the folder as name.exe, and the stubs into pythonDir.</summary>
        void Lay(string name, string pythonDir = "")
        {
            Directory.CreateDirectory(Path.Combine(dist, pythonDir));
            // Overwrite is on so a test can call Lay again, as the entry-point and missing-python
            // tests do, replacing the launcher or adding stubs elsewhere.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Launcher.exe"), Path.Combine(dist, name + ".exe"), true);
            // The stubs are taken from a folder four levels above the test output directory.
            string stubs = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "stubs");
            foreach (string stub in new[] { "python.exe", "pythonw.exe" })
                File.Copy(Path.Combine(stubs, stub), Path.Combine(dist, pythonDir, stub), true);
        }

        void Write(string path, string text)
        {
            path = Path.Combine(dist, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>Starts name.exe with mono and returns what it printed.</summary>
        string Run(string name, string arguments = "")
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(dist, name + ".exe") + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (var process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps a full stdout pipe from blocking the
                // child while the test waits on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>Runs name.exe, whose GuiMain lies in dir, and checks that it ran through pythonw.exe unwaited.</summary>
        void AssertRunsWithoutWaiting(string name, string dir)
        {
            // Empty output and a missing done file show that Run returned while the script still
            // waited for go.
            Assert.Equal("", Run(name));
            string done = Path.Combine(dist, dir, "done");
            Assert.False(File.Exists(done));
            File.WriteAllText(Path.Combine(dist, dir, "go"), "");
            // Polls for up to 100 × 100 ms, matching the script's own 10 s wait.
            for (int i = 0; i < 100 && !File.Exists(done); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(done));
        }

        [Fact]
        public void EntryBesideLauncherGetsArgumentsUnderO()
        {
            Lay("mytool");
            Write("entry_points.txt", "mytool = mymod:main\n");
            Write("Lib/site-packages/mymod.py", PrintArgs);
            // Under Windows argument rules an escaped quote gives a literal quote, and two
            // backslashes before a closing quote give one. So the third argument arrives as
            // C:\dir\, and repr doubles each backslash. The trailing 1 is sys.flags.optimize.
            Assert.Equal("['a b', 'say \"hi\"', 'C:\\\\dir\\\\', ''] 1\n",
                Run("mytool", "\"a b\" \"say \\\"hi\\\"\" \"C:\\dir\\\\\" \"\""));
        }

        [Fact]
        public void PackageEntryPointsFileFindsTheLaunchersEntry()
        {
            Lay("tool");
            // The comment line, CRLF endings and section header must be tolerated, and of the two
            // entries the one matching the launcher name runs.
            Write("Lib/site-packages/tool/entry_points.txt",
                "# scripts\r\n[console_scripts]\r\nname = tool.cli:name\r\ntool = tool.cli:main\r\n");
            Write("Lib/site-packages/tool/cli.py", "def main():\n    print('main')\ndef name():\n    print('name')\n");
            Assert.Equal("main\n", Run("tool"));
            Lay("tool-name");
            // tool-name.exe is expected to run the name entry from the tool package's file.
            Assert.Equal("name\n", Run("tool-name"));
            Lay("MyTool");
            Write("Lib/site-packages/MyTool/entry_points.txt", "[console_scripts]\nMyTool = tool.cli:main\n");
            Assert.Equal("main\n", Run("MyTool"));
        }

        [Fact]
        public void GuiScriptRunsThroughPythonwUnwaited()
        {
            Lay("tool");
            Write("Lib/site-packages/tool/entry_points.txt", "[gui_scripts]\ntool = tool.gui:main\n");
            Write("Lib/site-packages/tool/gui.py", GuiMain);
            AssertRunsWithoutWaiting("tool", "Lib/site-packages/tool");
        }

        [Fact]
        public void FallbacksRunAppGuiAppOrMain()
        {
            Lay("tool");
            Write("Lib/site-packages/tool/__main__.py", "def main():\n    print('__main__')\n");
            Write("Lib/site-packages/tool/app.py", "def main():\n    print('app')\n");
            // With both present, app.py is expected to win over __main__.py.
            Assert.Equal("app\n", Run("tool"));
            File.Delete(Path.Combine(dist, "Lib/site-packages/tool/app.py"));
            Assert.Equal("__main__\n", Run("tool"));
            File.Delete(Path.Combine(dist, "Lib/site-packages/tool/__main__.py"));
            Write("Lib/site-packages/tool/gui_app.py", GuiMain);
            AssertRunsWithoutWaiting("tool", "Lib/site-packages/tool");
        }

        [Fact]
        public void PythonInSubfolderIsFound()
        {
            Lay("tool", "python");
            Write("python/Lib/site-packages/tool/app.py", "def main():\n    print('app')\n");
            Assert.Equal("app\n", Run("tool"));
        }

        [Fact]
        public void MissingPythonOrEntryPointIsReported()
        {
            // The stubs sit only under elsewhere, so the python.exe lookup fails; StartsWith
            // allows further output after the message.
            Lay("tool", "elsewhere");
            Assert.StartsWith("Could not find python.exe in distribution.\n", Run("tool"));
            // The stubs are now at the root, but no entry points or fallback modules exist.
            Lay("tool");
            Assert.Equal("Could not find an entry point for package 'tool'.\n", Run("tool"));
        }
    }
}
