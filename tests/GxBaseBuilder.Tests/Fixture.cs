using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
		/// <summary>
		/// Writes each "path" => "text" pair under a new temporary folder, the changes after the
		/// files they replace.
		/// </summary>
		public static string Folder(Dictionary<string, string> files, Dictionary<string, string> changes = null)
		{
			string dir = Path.Combine(Path.GetTempPath(), "gxb" + Guid.NewGuid().ToString("N"));
			foreach (KeyValuePair<string, string> file in changes == null ? files : files.Where(f => !changes.ContainsKey(f.Key)).Concat(changes))
			{
				string path = Path.Combine(dir, file.Key);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, file.Value);
			}
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>The text of a file of a model folder.</summary>
		public static string Text(string dir, string file)
		{
			return File.ReadAllText(Path.Combine(dir, file));
		}

		/// <summary>
		/// Calls the library as its callers do: in dir, with csc=mcs, the console captured; puts the
		/// current folder, the console and csc back afterwards.
		/// </summary>
		public static T Call<T>(string dir, Func<T> call, out string output)
		{
			string cwd = Directory.GetCurrentDirectory();
			TextWriter console = Console.Out;
			StringWriter writer = new StringWriter();
			Directory.SetCurrentDirectory(dir);
			Environment.SetEnvironmentVariable("csc", "mcs");
			Console.SetOut(writer);
			try
			{
				return call();
			}
			finally
			{
				Console.SetOut(console);
				Directory.SetCurrentDirectory(cwd);
				Environment.SetEnvironmentVariable("csc", null);
				output = writer.ToString();
			}
		}

		/// <summary>Starts program (JavaBuilder.exe, AndroidBuilder.exe) of the test's folder under mono in dir.</summary>
		public static int Run(string program, string dir, out string output, params string[] args)
		{
			return Exec("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " + string.Join(" ", args), dir, out output);
		}

		/// <summary>Starts file with args in dir, with MONO_IOMAP=all, and returns its exit code.</summary>
		public static int Exec(string file, string args, string dir, out string output)
		{
			ProcessStartInfo psi = new ProcessStartInfo(file, args)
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
