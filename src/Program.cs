using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Text;

namespace PythonTools
{
    class Program
    {
        static void Main(string[] args)
        {
            // get current .exe
            string exeFileName = Assembly.GetEntryAssembly().Location;            
            // get its directory
            string installDir = Path.GetDirectoryName(exeFileName);
            string path = System.Environment.GetEnvironmentVariable("PATH");
            // Appending the install directory lets the child process find DLLs shipped beside the
            // launcher.
            System.Environment.SetEnvironmentVariable("PATH", path + ";" + installDir);

            // check the filename to guess the distribution/package name
            string baseName = Path.GetFileNameWithoutExtension(exeFileName);            
            string packageName = baseName;

            // python command-line options
            List<string> commandLineParams = new List<string>();
            // -O is always passed first, so asserts are stripped in the launched script.
            commandLineParams.Add("-O");

            // try to find a python interpretor
            string fullPythonExeName = Path.Combine(installDir, "python.exe");
            string fullPythonWExeName = Path.Combine(installDir, "pythonw.exe");
            // if python.exe not found, we're probably not in the package root
            if (!File.Exists(fullPythonExeName))
            {
                // check if we're in subfolder called 'python'
                installDir = Path.Combine(installDir, "python");
                fullPythonExeName = Path.Combine(installDir, "python.exe");
                fullPythonWExeName = Path.Combine(installDir, "pythonw.exe");
            }

            // error out if not found
            if (!File.Exists(fullPythonExeName)) 
            {
                Console.WriteLine("Could not find python.exe in distribution.\nIt should be in the the same directory as this .exe file\nor in a subfolder named 'python'.");
                return;
            }
            
            PythonEntryPoint entryPoint = null;
            string basePackagesDir = Path.Combine(installDir, "Lib", "site-packages");
            // first, try /entry_points.txt (exactly the exe filename)
            string entryPointsFileName = Path.Combine(Path.GetDirectoryName(exeFileName), "entry_points.txt");
            string section = "console_scripts";
            if (File.Exists(entryPointsFileName))
                foreach (var line in File.ReadAllLines(entryPointsFileName))
                    if (line.StartsWith("["))
                        section = line.Substring(1, line.Length - 2);
                    else if (line.Contains("="))
                    {
                        string name = line.Split("=".ToCharArray())[0].Trim();
                        string module = line.Split("=".ToCharArray())[1].Trim();
                        // Both '=' and ':' must be present; a line with '=' but no ':' throws
                        // here.
                        string function = module.Split(":".ToCharArray())[1].Trim();
                        module = module.Split(":".ToCharArray())[0].Trim();
                        if (name == baseName)
                        {
                            // Entries under [gui_scripts] are GUI scripts, the others console scripts.
                            entryPoint = new PythonEntryPoint(baseName, module, function) { ScriptType = section == "gui_scripts" ? ScriptType.gui : ScriptType.console };
                            break;
                        }
                    }
            if (entryPoint == null)
            {
                // check if the filename is different from the package name, such as
                // `pip` or `pip3` corresponding to `pip-3.5.exe` or `pip-2.7.exe`
                // in that case we need to use the filename without the pip version
                // i.e. packageName = 'pip', version = '3.5'
                string version = baseName;
                if (baseName.Contains("-")) 
                {
                    // For "pip-3.5" this gives packageName "pip" and version "3.5"; only the first
                    // two dash parts are kept.
                    version = baseName.Split("-".ToCharArray())[1];
                    packageName = baseName.Split("-".ToCharArray())[0];
                }


                entryPointsFileName = Path.Combine(basePackagesDir, packageName, "entry_points.txt");
                if (File.Exists(entryPointsFileName))
                {
                    var entryPoints = PythonEntryPoint.GetEntryPoints(entryPointsFileName);
                    if (entryPoints.ContainsKey(version.ToLower()))
                        entryPoint = entryPoints[version.ToLower()];
                }
            }

            // try app.py, gui_app.py, or __main__.py
            if (entryPoint == null && File.Exists(Path.Combine(basePackagesDir, packageName, "app.py")))
                entryPoint = new PythonEntryPoint(packageName, packageName + ".app", "main");
            // These fallbacks always assume a function named main; gui_app.py runs as a GUI script,
            // the others as console scripts.
            if (entryPoint == null && File.Exists(Path.Combine(basePackagesDir, packageName, "gui_app.py")))
                entryPoint = new PythonEntryPoint(packageName, packageName + ".gui_app", "main") { ScriptType = ScriptType.gui };
            if (entryPoint == null && File.Exists(Path.Combine(basePackagesDir, packageName, "__main__.py")))
                entryPoint = new PythonEntryPoint(packageName, packageName + ".__main__", "main");

            if (entryPoint == null)
            {
                Console.WriteLine("Could not find an entry point for package '" + packageName + "'.");
                return;
            }

            // The -c code must precede the caller's arguments; Python passes everything after it
            // to the script via sys.argv.
            commandLineParams.Add(entryPoint.GetCommandLineArgs());

            // add rest of command line parameters (available via `args`)
            if (args.Length > 0)
                for (int i = 0; i < args.Length; i++)
                    commandLineParams.Add(QuoteArgument(args[i]));
                    
            // call python.exe and get out
            string commandLine = string.Join(" ", commandLineParams.ToArray());
            
            var pStartInfo = new ProcessStartInfo();
            // ScriptType only has these two values, so FileName is always set.
            if (entryPoint.ScriptType == ScriptType.console)
            {
                pStartInfo.FileName = fullPythonExeName;
                pStartInfo.WindowStyle = ProcessWindowStyle.Normal;
            }
            else if (entryPoint.ScriptType == ScriptType.gui)
            {
                pStartInfo.FileName = fullPythonWExeName;
                pStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            }
            pStartInfo.Arguments = commandLine;
            // Shell execution is off so the chosen python.exe is started directly with these
            // arguments.
            pStartInfo.UseShellExecute = false;

            var process = new Process();
            process.StartInfo = pStartInfo;
            process.Start();
            // Only console scripts are waited on, and their exit code is handed on; a GUI script
            // keeps running after the launcher exits.
            if (entryPoint.ScriptType == ScriptType.console)
            {
                process.WaitForExit();
                Environment.ExitCode = process.ExitCode;
            }
        }

        /// <summary>
        /// Wraps an argument in quotes using the Windows command-line rules: backslashes before a
        /// quote or the closing quote are doubled, others are kept as-is.
        /// </summary>
        static string QuoteArgument(string arg)
        {
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in arg)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                    quoted.Append('\\', backslashes * 2 + 1);
                else
                    quoted.Append('\\', backslashes);
                quoted.Append(ch);
                backslashes = 0;
            }
            // Doubling trailing backslashes stops them from escaping the closing quote, e.g.
            // C:\dir\ becomes "C:\dir\\".
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }
    }
}
