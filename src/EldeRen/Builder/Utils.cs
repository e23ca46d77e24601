/*
 * Process helpers for the builders. They run a tool and return its exit code, start a program only
 * when none with that name is running, and split a backslash path into module and name.
 */
using System;
using System.Diagnostics;

namespace EldeRen.Builder
{
	public class Utils
	{
		public static int  ExecuteAndWait(string file, string args, string wd)
		{
            using (Process p = new Process() {  StartInfo = { FileName = file, Arguments = args, WorkingDirectory = wd, CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true} })
			{
				p.Start();
				// Standard output is read to the end before waiting, so a full pipe cannot block
				// the child; standard error is not redirected.
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				System.Console.Write(output);
				return p.ExitCode;
			}
		}

        public static void ShellExecuteUnique(string file, string args, string wd)
		{
			// Process names are compared without an extension, so passing "tool.exe" never matches
			// and the program is always started.
			if (Process.GetProcessesByName(file).Length>0)
				return;
            Process p = new Process() { StartInfo = { FileName = file, Arguments = args, WorkingDirectory = wd, CreateNoWindow = true, UseShellExecute = true } };
			p.Start();
		}

		public static void ParseName(string fullName, out string objModule, out string objName)
		{
			// "Mod\\Sub\\Obj" gives the module "Mod\\Sub\\" and the name "Obj"; a name without a
			// backslash gives an empty module.
			int i = fullName.LastIndexOf('\\');
			if (i != -1)
			{
				objModule = fullName.Substring(0, i) + "\\";
				objName = fullName.Substring(i + 1);
			}
			else
			{
				objModule = "";
				objName = fullName;
			}
		}
	}



}
