/*
 * Command-line entry point. It requires "-f target" followed by optional key/value pairs, then
 * creates an AssemblyBuilder with generator 28. It builds all Java for "developermenu", or the
 * named target otherwise, and returns 0 only when the build reports success.
 */
using System;
using System.Collections.Specialized;

namespace EldeRen.Builder
{
	public class ExecAndroid
	{
		[STAThread]
		static int Main(string[] args)
		{
			System.Console.WriteLine("EldeRen Java Make v1.0");

			if (args.Length < 2 || !args[0].ToLower().Equals("-f"))
			{
				System.Console.WriteLine("Usage: JavaBuilder -f main_target [-cp Classpath]");
				return 1;
			}

			ListDictionary vars = new ListDictionary();

			string targetName = args[1];

			if (targetName.ToLower().EndsWith(".mak") || targetName.ToLower().EndsWith(".java"))
			{
				// The extension is cut at the last dot, so "Main.java" becomes "Main".
				targetName = targetName.Substring(0, targetName.LastIndexOf('.'));
			}

			short generatorNo = 28;
			short trace = (short)Trace.All;

			string strTrace = Environment.GetEnvironmentVariable("trace");
			if (strTrace != null)
			{
				// A non-numeric "trace" or "consoleTrace" value makes short.Parse throw before the
				// build starts.
				trace = short.Parse(strTrace);
			}

			short traceConsole = (short)TraceConsole.On;
			string strTraceConsole = Environment.GetEnvironmentVariable("consoleTrace");
			if (strTraceConsole != null)
			{
				traceConsole = short.Parse(strTraceConsole);
			}

			// Arguments after the target are read in pairs with upper-cased keys, so "-cp x" is
			// stored as "-CP". An odd trailing argument is ignored, and a repeated key makes
			// ListDictionary.Add throw.
			for (int i = 2; i < args.Length - 1; i = i + 2)
			{
				vars.Add(args[i].ToUpper(), args[i + 1]);
			}

			if (vars.Contains("-CP"))
			{
				// The "-classpath" key is the one compile appends to the javac command line.
				vars.Add("-classpath", "-classpath " + vars["-CP"]);
			}

			bool isReorg = false;

			if (targetName.ToLower().Equals("reorganization"))
			{
				isReorg = true;
			}

			AssemblyBuilder builder = null;
			// When construction fails, the message is printed, builder stays null, no build runs,
			// and the result is "failed".
			try
			{
				builder = new AssemblyBuilder(vars, generatorNo, traceConsole, isReorg);
				builder.Monitor.Msg((short)Trace.All, "Target: " + targetName + " - Generator: " + generatorNo + " - Trace: " + trace, 1, -1);
			}
			catch (Exception e)
			{
				System.Console.WriteLine(e.Message);
			}

			bool res = false;
			if (builder != null)
			{
				try
				{
					if (targetName.ToLower().Equals("developermenu"))
					{
						res = builder.BuildAllJava("exe");
					}
					else
					{
						res = builder.Build(targetName, "exe");
					}
				}
				catch (Exception e)
				{
					System.Console.WriteLine(e);
				}
			}

			System.Console.WriteLine("Build " + ((res) ? "succeeded." : "failed."));
			
			return (res) ? 0 : 1;
		}
	}
}
