/*
 * Reads entry points from an entry_points.txt file, each pairing a script name with the module and
 * function it calls, marked as a console or GUI script. GetEntryPoints splits the file into
 * non-empty lines, skips comment lines, tracks the current [section] header, passes each other
 * line to Parse and keys the result by lowercased name. GetCommandLineArgs turns an entry into a
 * python -c command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PythonTools
{
    enum ScriptType
    {
        console,
        gui,
    }

    class PythonEntryPoint
    {
        public string Name { get; set; }
        public string Module { get; set; }
        public string Function { get; set; }
        public ScriptType ScriptType { get; set; }
        public bool HasBeenSet { get; private set; }

        /// <summary>
        /// HasBeenSet is true for any non-empty name, so calling with no arguments gives an unset
        /// entry.
        /// </summary>
        public PythonEntryPoint(string name = "", string module = "", string function = "")
        {
            Name = name;
            Module = module;
            Function = function;
            if (name != "")
                HasBeenSet = true;
            else
                HasBeenSet = false;
        }

        public string GetCommandLineArgs()
        {
            // For module "pkg.cli" and function "main" this gives: -c "from pkg.cli import main;
            // main() ".
            return string.Format("-c \"from {0} import {1}; {1}() \"", Module, Function);
        }

        public static PythonEntryPoint Parse(string line)
        {
            // Expects "name = module:function"; a line lacking '=' or ':' throws
            // IndexOutOfRangeException.
            string[] lineparts = line.Split('=');
            string name = lineparts[0].Trim().ToLower();
            lineparts = lineparts[1].Trim().Split(':');
            return new PythonEntryPoint(name, lineparts[0].Trim(), lineparts[1].Trim());
        }

        public static bool IsComment(string line)
        {
            return line.Trim().StartsWith("#");
        }

        public static bool IsNotComment(string line)
        {
            return !line.Trim().StartsWith("#");
        }

        public static Dictionary<string, PythonEntryPoint> GetEntryPoints(string filename)
        {
            StreamReader file = new StreamReader(filename);
            // Splitting on both '\r' and '\n' and dropping empty entries handles either line
            // ending and skips blank lines.
            var lines = file.ReadToEnd().Split("\n\r".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            file.Close();
            return GetEntryPoints(lines);
        }

        public static Dictionary<string, PythonEntryPoint> GetEntryPoints(string[] lines)
        {
            var entrypoints = new Dictionary<string, PythonEntryPoint>();
            string section = "console_scripts";
            foreach (var line in lines.Where(IsNotComment))
            {
                // "[gui_scripts]" becomes section "gui_scripts"; lines before any header count as
                // console_scripts.
                if (line.StartsWith("["))
                    section = line.Substring(1, line.Length - 2);
                else
                {
                    var entryPoint = PythonEntryPoint.Parse(line);
                    entryPoint.ScriptType = section == "gui_scripts" ? ScriptType.gui : ScriptType.console;
                    // A repeated name makes Add throw ArgumentException.
                    entrypoints.Add(entryPoint.Name, entryPoint);
                }
            }
            return entrypoints;
        }

        public override string ToString()
        {
            return string.Format("PythonEntryPoint\n  Name={0}\n  Module={1}\n  Function={2}\n  ScriptType={3}", Name, Module, Function, ScriptType);
        }
    }
}
