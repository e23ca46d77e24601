/*
 * Drives compilation through two paths, and subclasses supply the item lists and ToBuild.
 * CompileAll runs BeforeCompile, then the resource, assembly, sorted, runtime and after lists,
 * then AfterCompile; most lists go through CompileItem, which calls csc directly.
 * BuildRspsAndCompileCollection instead hands the targets to AssemblyBuilder and waits for its
 * queued compiles. getenv looks in the per-instance variables before the process environment.
 * NOLOGO, CompileWithMSBuild and properties are static and shared by every builder in the process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace EldeRen.Builder
{
	public abstract class GxBaseBuilder
	{
		/// <summary>
		/// Selects compileResource or compileRsp in CompileItem.
		/// </summary>
		public enum BUILD_TYPE {RESOURCE, ASSEMBLY};
		private ListDictionary vars;
		/// <summary>
		/// Added to every csc command line in compileRsp, placed between /nologo and the response
		/// file.
		/// </summary>
		private string args;
		private string compilerpath;
		private string mainsourcefile;
		/// <summary>
		/// A value above zero turns on elapsed-time reporting in CompileAll; the value is also
		/// passed to AssemblyBuilder.
		/// </summary>
		private short trace;
		static public string NOLOGO = "/nologo";
		static public bool CompileWithMSBuild = false;

		internal const string PLATFORM_ANY_CPU = "AnyCPU";

		public static Dictionary<string, string> properties = null;

		public static bool CompileWithMSBuildFromXML { get; set; }
		public GxBaseBuilder()
		{
			args = "";
			vars = new ListDictionary();
			mainsourcefile = "";
		}

		public void SetArgs(string value)
		{
			args = value;
		}
		public void CreateExeConfig(string fileName)
		{
			try
			{
				string cscPath = getenv("csc");
				// The runtime name is the folder that holds csc; for
				// ...\Framework\v4.0.30319\csc.exe it is "v4.0.30319".
				int lastSlash = cscPath.LastIndexOf(Path.DirectorySeparatorChar);
				string runtimeFolder = cscPath.Substring(0, lastSlash);
				runtimeFolder = runtimeFolder.Substring(runtimeFolder.LastIndexOf(Path.DirectorySeparatorChar) + 1);
				// The file is written only for runtime folders starting with "v4". Any error,
				// including an unset csc variable, leaves no file.
				if (runtimeFolder.StartsWith("v4", StringComparison.OrdinalIgnoreCase))
				{
					File.WriteAllLines(fileName, new[]{
					"<?xml version=\"1.0\" encoding=\"utf-8\" ?>",
					"<configuration>",
					"<startup>",
					"<supportedRuntime version=\"" + runtimeFolder + "\" />",
					"</startup>",
					"</configuration>"
					}, Encoding.UTF8);
				}

			}
			catch (Exception)
			{
			}
		}
		public void SetCompilerPath(string compiler)
		{
			// Only the directory part of the compiler path is kept.
			compilerpath = Path.GetDirectoryName(compiler);
		}
		public void SetMainSourceFile(string value)
		{
			mainsourcefile = value;
		}
		public void SetTrace(short value)
		{
			trace = value;
		}
		public virtual ItemCollection GetBuildList()
		{
			return new ItemCollection();
		}
		public virtual ItemCollection GetSortedBuildList()
		{
			return new ItemCollection();
		}
		public virtual ItemCollection GetAfterBuildList()
		{
			return new ItemCollection();
		}

		public virtual ItemCollection GetResBuildList()
		{
			return new ItemCollection();
		}
		public virtual TargetCollection GetRuntimeBuildList()
		{
			return new TargetCollection();
		}

		/// <summary>
		/// With this default, a target that already exists is never rebuilt.
		/// </summary>
		public virtual bool ToBuild(string st)
		{
			return false;
		}

		[Obsolete("CompileAll is deprecated since msbuild compilation model", false)]
		public int CompileAll()
		{
			DateTime start = new DateTime();
			DateTime end = new DateTime();

			bool ret = true;

			try
			{
				// An exception in BeforeCompile aborts with -1. A non-zero return still runs every
				// compile but makes the overall result fail.
				ret &= (BeforeCompile() == 0);
			}
			catch (Exception e)
			{
				Console.WriteLine("Before compile error: " + e.Message);
				return -1;
			}

			if (trace > 0)
				start = DateTime.Now;

			// Resource errors are printed and rethrown, so they escape CompileAll; errors in the
			// other lists only mark the result as failed.
			ret &= CompileCollection(GetResBuildList(), BUILD_TYPE.RESOURCE, false);
			ret &= CompileCollection(GetBuildList(), BUILD_TYPE.ASSEMBLY, true);
			ret &= CompileCollection(GetSortedBuildList(), BUILD_TYPE.ASSEMBLY, true);
			// The generator number selects the bld15.info file and, in the platform builder, the
			// web-app behaviour.
			ret &= BuildRspsAndCompileCollection(GetRuntimeBuildList(), false, (int)Generators.CSHARP);
			ret &= CompileCollection(GetAfterBuildList(), BUILD_TYPE.ASSEMBLY, true);

			if (trace > 0)
				end = DateTime.Now;

			// AfterCompile runs only when everything before it succeeded.
			if (ret)
				ret &= (AfterCompile() == 0);

			if (trace > 0)
			{
				TimeSpan ts = end - start;
				Console.WriteLine("End building " + mainsourcefile + ". Elapsed time: " + ts.ToString());
			}

			if (ret)
				return 0;
			else
				return -1;
		}

		private bool CompileCollection(NameValueCollection coll, BUILD_TYPE type, Boolean catchError)
		{
			bool ret = true;
			foreach (string targetItem in coll.Keys)
			{
				// NameValueCollection.Get joins the values of a repeated key with commas.
				string sourceItem = coll.Get(targetItem);
				try
				{
					ret &= CompileItem(targetItem, sourceItem, type);
				}
				catch (Exception e)
				{
					Console.WriteLine("Error:" + e.Message);
					if (catchError)
					{
						ret = false;
					}
					else
						throw e;
				}
			}

			return ret;
		}

		private bool CompileCollection(ArrayList coll, BUILD_TYPE type, Boolean catchError)
		{
			bool ret = true;
			// The cast to ItemToBuild happens outside the try, so an element of another type
			// throws out of the method.
			foreach (ItemToBuild item in coll)
			{
				string targetItem = item.target;
				string sourceItem = item.source;
				try
				{
					ret &= CompileItem(targetItem, sourceItem, type);
				}
				catch (Exception e)
				{
					Console.WriteLine("Error:" + e.Message);
					if (catchError)
						ret = false;
					else
						throw e;
				}
			}

			return ret;
		}

		internal bool BuildRspsAndCompileCollection(ArrayList coll, Boolean isReorg, int generator, bool anySDT = true)
		{
			bool ret = true;
			// An empty list succeeds without creating an AssemblyBuilder.
			if (coll.Count == 0)
			{
				return true;
			}
			AssemblyBuilder assembly = new AssemblyBuilder(this.vars, string.Format("bld{0}.info", generator), this.trace, isReorg);

			// Developer-menu mode is on either for the developer-menu source or for any MSBuild
			// compile.
			if (mainsourcefile == "bldDevelopermenu.cs" || CompileWithMSBuild)
				assembly.isNetDeveloperMenu = true;

			assembly.BeforeBuild(anySDT);
			// In MSBuild mode the reorganization project is fully handled by BeforeBuild, so no
			// targets are built.
			if (CompileWithMSBuild && isReorg)
			{
				// Csproj builder that should handle the reorganization for the combinations of options SDTSEPARATEPROJECT and CSHARPBUILDER
				return true;
			}
			foreach (TargetToBuild target in coll)
			{
				try
				{
					// A failing target is reported and marked as failed, and the loop goes on to
					// the rest.
					ret &= assembly.Build(target.name, target.type);
				}
				catch (Exception e)
				{
					Console.WriteLine("Error:" + e.Message + Environment.NewLine + e.StackTrace);
					ret = false;
				}
			}

			// Waits for all compiles queued during the loop and folds their combined result into
			// ret.
			ret &= assembly.EndBuildService();
			return ret;
		}

		private string extractObjName(string name)
		{
			// Remove path
			string objName;
			// "a\\b\\Obj.dll" gives "Obj"; only the last extension is removed, so "x.y.z" gives
			// "x.y".
			int slash = name.LastIndexOf("\\");
			if (slash >= 0)

				objName = name.Substring(slash + 1);
			else
				objName = name;

			// Remove extension
			int point = objName.LastIndexOf('.');
			if (point >= 0)
				objName = objName.Substring(0, point);

			return objName;
		}

		private bool CompileItem(string targetItem, string sourceItem, BUILD_TYPE type)
		{
			bool ret = true;
			// if exist target and the source is older than target, no need of compilation
			if (File.Exists(targetItem))
			{

				DateTime oldLastWriteTime = File.GetLastWriteTime(targetItem);
				if (ToBuild(targetItem))
				{
					if (type == GxBaseBuilder.BUILD_TYPE.ASSEMBLY)
						compileRsp(sourceItem, targetItem);
					else
						compileResource(sourceItem, targetItem);

					DateTime newLastWriteTime = File.GetLastWriteTime(targetItem);
					// Success means the compile wrote the file: a write time that is still 10:00
					// after a compile started at 10:00 counts as a failure.
					ret = ret && (newLastWriteTime > oldLastWriteTime);
				}
			}
			else
			{
				{
					// Build the target
					if (!Directory.Exists(Path.GetDirectoryName(targetItem)))
					{
						// A target without a directory part gets an empty directory name, which
						// CreateDirectory rejects with ArgumentException; the calling
						// CompileCollection catches it.
						Directory.CreateDirectory(Path.GetDirectoryName(targetItem));
					}
					if (type == GxBaseBuilder.BUILD_TYPE.ASSEMBLY)
						compileRsp(sourceItem, targetItem);
					else
						compileResource(sourceItem, targetItem);
					ret = ret && File.Exists(targetItem);
				}
			}
			return ret;
		}
		public virtual int AfterCompile()
		{
			return 0;
		}
		public virtual int BeforeCompile()
		{
			return 0;
		}

		private int compileRsp(string rsp, string target)
		{
            Console.WriteLine("Building " + target);
			// The command line is "/nologo <args> \"@<rsp>\"", run from the working directory.
			return Utils.ExecuteAndWait(this.getenv("csc"), String.Format("{0} {1} \"@{2}\"", NOLOGO, args, rsp), ".");
		}
		private void compileResource(string fileName, string target)
		{
			Console.WriteLine("Building " + target);
			string simpleName = Path.GetFileName(fileName);
			string resName = ResourceBuilder.Build(simpleName, System.IO.Path.GetFileNameWithoutExtension(simpleName) + ".resources");
			// The generated .resources file is embedded in a library assembly written to target;
			// deleting it afterwards is best effort.
			Utils.ExecuteAndWait(this.getenv("csc"), NOLOGO + " /w:0 /res:" + resName + " /t:library \"/out:" + target + "\"", ".");
			try
			{
				File.Delete(resName);
			}
			catch
			{
			}
		}

		public static bool checkTime(string target, string dep)
		{
			if (!File.Exists(dep))
			{
				throw new Exception("Build error for target " + target + ": " + dep + " does not exist.");
			}
			// File.GetLastWriteTime returns an early placeholder time for a missing file, so a
			// missing target counts as out of date.
			if (File.GetLastWriteTime(target) < File.GetLastWriteTime(dep))
				return true;
			else
				return false;
		}
		public int exec(string file, string args, string wd)
		{
			return Utils.ExecuteAndWait(file, args, wd);
		}
		public string getenv(string name)
		{
			// Loaded variables take priority over environment variables; a name found in neither
			// returns null.
			if (vars.Contains(name))
				return (string)vars[name];
			else
				return Environment.GetEnvironmentVariable(name);
		}
		public void LoadVariables(string[] args)
		{
			int i;
			foreach (string arg in args)
			{
				if ((i = arg.IndexOf("=")) != -1)
				{
					// The text is split at the first '=', so "a=b=c" gives the key "a" and the
					// value "b=c". Arguments without '=' are ignored, and a repeated key makes
					// ListDictionary.Add throw.
					vars.Add(arg.Substring(0, i), arg.Substring(i + 1, arg.Length - i - 1));
				}
			}
		}
	}
}
