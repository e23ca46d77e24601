/*
 * Command-line entry point that requires "-f target", strips a .mak or .java extension from the
 * target, reads trace levels from environment variables and stores the remaining arguments as
 * upper-cased name/value pairs. It then creates an AssemblyBuilder and builds every Java object
 * when the target is "developermenu", or the named target otherwise, both as "exe". It returns 0
 * on success and 1 otherwise.
 */
using System;
using System.Collections.Specialized;
using System.IO;

namespace EldeRen.Builder
{
	public class Exec
	{
		[STAThread]
		static int Main(string[] args)
		{
			Console.WriteLine("EldeRen Java Make v1.0");
			if (args.Length < 2 || !args[0].ToLower().Equals("-f"))
			{
				Console.WriteLine("Usage: JavaBuilder -f main_target [-cp Classpath]");
				return 1;
			}
			ListDictionary vars = new ListDictionary();
			string target = args[1];
			if (target.ToLower().EndsWith(".mak") || target.ToLower().EndsWith(".java"))
			{
				// Only the last extension is cut, so "mod.proc.java" becomes "mod.proc".
				target = target.Substring(0, target.LastIndexOf('.'));
			}
			// A working directory named "web" selects generator 12, which the platform builder
			// treats as a web application; any other directory selects 11.
			short generator	= (short)(Directory.GetCurrentDirectory().ToLower().EndsWith(Path.DirectorySeparatorChar + "web") ? 12 : 11);
			short trace = (short)Trace.All;
			string env_trace = Environment.GetEnvironmentVariable("trace");
			if (env_trace != null)
				trace = short.Parse(env_trace);
			short consoleTrace = (short)TraceConsole.On;
			string env_consoleTrace = Environment.GetEnvironmentVariable("consoleTrace");
			if (env_consoleTrace != null)
				consoleTrace = short.Parse(env_consoleTrace);

			// Pairs start after "-f target"; an unpaired last argument is ignored, and a repeated
			// name makes ListDictionary.Add throw.
			for (int i = 2; i < args.Length - 1; i+=2)
				vars.Add(args[i].ToUpperInvariant(), args[i+1]);
			if (vars.Contains("-CP"))
			{
				// The "-classpath" key is read by compile when it builds the compiler command
				// line.
				if (vars.Contains("JAVAC") && vars["JAVAC"].ToString().ToLower().StartsWith("jvc"))
				{
					vars.Add("-classpath", @"/cp:p " + vars["-CP"]?.ToString());
				}
				else
				{
					vars.Add("-classpath", "-classpath " + vars["-CP"]?.ToString());
				}
			}

			bool bBuildReorganization = false;
			
			if (target.ToLower().Equals(@"reorganization"))
				bBuildReorganization = true;			

			AssemblyBuilder assemblyBuilder = null;
			try
			{
				assemblyBuilder = new AssemblyBuilder(vars, generator, consoleTrace, bBuildReorganization);
				assemblyBuilder.Monitor.Msg(3, "Target: " + target + " - Generator: " + generator.ToString() + " - Trace: " + trace.ToString(), 1, -1);
			}
			catch(Exception e)
			{
				// The builder stays null, so no build runs and the result is "failed".
				Console.WriteLine(e.Message);
			}

			bool ok = false;
			if (assemblyBuilder != null)
			{
				try
				{
					if (target.ToLower().Equals(@"developermenu"))
					{
						ok = assemblyBuilder.BuildAllJava("exe");
					}
					else
					{
						ok = assemblyBuilder.Build(target, "exe");
					}
				}
				catch(Exception e)
				{
					Console.WriteLine(e);
				}
			}
			Console.WriteLine("Build " + (ok ? "succeeded." : "failed."));

			if (!ok)
				return 1;

			return 0;
		}

	}
}
