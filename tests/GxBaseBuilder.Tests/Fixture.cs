using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GxBaseBuilder.Tests
{
	/// <summary>
	/// Writes model folders and starts the programs as a user does: one folder per test, one test
	/// at a time, since the code works in the current directory.
	/// </summary>
	static class Fixture
	{
		/// <summary>Writes each "path" => "text" pair under a new temporary folder.</summary>
		public static string Folder(Dictionary<string, string> files)
		{
			string dir = Path.Combine(Path.GetTempPath(), "gxb" + Guid.NewGuid().ToString("N"));
			foreach (KeyValuePair<string, string> file in files)
			{
				string path = Path.Combine(dir, file.Key);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, file.Value);
			}
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>Starts program (JavaBuilder.exe, AndroidBuilder.exe...) under mono in dir.</summary>
		public static int Run(string program, string dir, out string output, params string[] args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " + string.Join(" ", args))
			{
				WorkingDirectory = dir,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			using (Process p = Process.Start(psi))
			{
				var err = p.StandardError.ReadToEndAsync();
				output = p.StandardOutput.ReadToEnd() + err.Result;
				p.WaitForExit();
				return p.ExitCode;
			}
		}
	}
}
