using System;
using System.Collections;
using System.Diagnostics;
using System.IO;

namespace EldeRen.Builder {
	/// <summary>
	/// Al leer un objeto se analiza si su clase tiene que ser compilada o si ya lo fue
	/// </summary>
	public abstract class JavaObjectBuildDescriptionBase : ObjectBuildDescription
	{
		private ArrayList filesToCopy = new ArrayList();
		protected JavaPlatformBuilder platformBuilder;

		public JavaObjectBuildDescriptionBase(JavaPlatformBuilder platformBuilder, ObjectReferenceType type):this(platformBuilder, type, true){}

		public JavaObjectBuildDescriptionBase(JavaPlatformBuilder platformBuilder, ObjectReferenceType type, bool isTarget)
		{
			this.platformBuilder = platformBuilder;
			this.ReferenceType = type;
			// isTarget is always set to false here, whatever value is passed in.
			this.isTarget = false;
		}

		public abstract bool Make(CalledObjectCollection sourcesToInclude);

		protected int compile(string objName, string sources)
		{
			string compiler = platformBuilder.getenv("JAVAC", "javac");
			string jvmParams = " ";
			// A heap size of 512 MB is passed to the compiler only when CFLAGS sets no Xmx of its
			// own.
			if (!platformBuilder.getenv("CFLAGS", "-O").Contains("Xmx"))
				jvmParams = " -J-Xmx512m ";
			
			string opts =  platformBuilder.getenv("CFLAGS", "-O") + jvmParams + platformBuilder.getenv("-classpath", "");
			string tempFile = "";
			bool mustDelete = false;
			//Creo archivo temporal para evitar error de <error line: 1> 
			//Error:  A file arg was expected to follow C:\~~PROGRA
			//Advanced/>problema con archivo javajec.bat
			if (sources.Length > 30000)
			{
				tempFile = Path.GetTempFileName();
				File.WriteAllText(tempFile, sources);
				sources = "@\"" + tempFile + "\"";
				mustDelete = true;
			}

			Process p = exec(compiler, opts + " " + sources, ".");
			p.Start();
			string err;
			
			// jvc writes diagnostics to standard output, javac to standard error; the chosen stream
			// is read before waiting and the other is drained in the background, so a full pipe
			// cannot block the compiler.
			if (compiler.Contains("jvc.exe"))
			{
				p.StandardError.ReadToEndAsync();
				err = p.StandardOutput.ReadToEnd();
			}
			else
			{
				p.StandardOutput.ReadToEndAsync();
				err = p.StandardError.ReadToEnd();
			}

			p.WaitForExit();
			int exitCode = p.ExitCode;
			// The temp source list is deleted only after the compiler exits.
			if (mustDelete) File.Delete(tempFile);
			if (exitCode != 0)
			{
				if (err.Contains(@"javax.servlet"))
				{
					// A missing servlet API is reported as one short message instead of the full
					// compiler output.
					if (err.Contains("GXWebObjectStub") || err.Contains("J0044"))
					{
						Console.WriteLine(@"ERROR: Servlet API cannot be found in classpath");
						return exitCode;
					}
				}
				Console.WriteLine(err);
			}
			return exitCode;
		}

		protected int compileWS(string source)
		{
			// Runs WsGen with the java launcher found by replacing "javac" in the compiler path.
			string SOAPcompiler = platformBuilder.getenv("JAVAC", "javac").Replace("javac", "java");
			string SOAPcompilerMain = @"com.sun.tools.ws.WsGen";
			string SOAPjars = @"\wsGen\*";
			if(platformBuilder.isJakartaEE)
			{
				SOAPjars = @"\wsGenJakarta\*";
			}

			// Turns a source path into a class name, e.g. "pkg\a_services.java" becomes
			// "pkg.a_services".
			source = source.Replace(".java", "").Replace("\\", ".");

			Process p = exec(SOAPcompiler, @"-cp ;." + SOAPjars + ";.;gxcommon.jar " + SOAPcompilerMain + " " + source, ".");
			p.Start();
			p.StandardOutput.ReadToEndAsync();
			string err = p.StandardError.ReadToEnd();
			p.WaitForExit();
			int exitCode = p.ExitCode;
			if (exitCode != 0)
				Console.WriteLine(err);
			return exitCode;
		}

		protected Process exec(string file, string args, string wd)
		{
			return new Process ()
			{
				StartInfo = {FileName = file,
							Arguments = args,
							WorkingDirectory = wd,
							CreateNoWindow = false,
							UseShellExecute = false,
							RedirectStandardOutput = true,
							RedirectStandardError = true}
			};
		}

		protected bool copyFiles()
		{
			ArrayList toCopy = getFilesToCopy();
			bool ok = true;
			for (int i = 0; i < toCopy.Count; i++)
			{
				string file = ((string[]) toCopy[i]) [0];
				string destPath = ((string[]) toCopy[i]) [1];

				// Para que funcione con directorios que no existen
				string directoryPath = Directory.GetParent(destPath + file).FullName;
				if (!Directory.Exists(directoryPath))
					Directory.CreateDirectory(directoryPath);
	
				platformBuilder.monitor.Msg(2, "Copying: " + file + " to " + destPath + file, 2, -2);
				try
				{
					// A failed copy is printed and skipped; the others are still copied and the
					// result is false.
					File.Copy(file, destPath + file, true);
				}
				catch (Exception e)
				{ 
					Console.WriteLine(e.Message);
					ok = false;
				}
			}
			return ok;
		}

		public void addFileToCopy(string file, string destPath)
		{
			filesToCopy.Add(new string[] {file, destPath});
		}

		public ArrayList getFilesToCopy()
		{
			return filesToCopy;
		}
	}
}
