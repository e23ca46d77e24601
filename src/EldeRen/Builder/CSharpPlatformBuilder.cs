/*
 * Turns object build descriptions into compiled C# output. InnerRef and OuterRef descriptions
 * share one called-info table, and every other reference type becomes a copy description that only
 * copies files. For web apps, StartBuild first queues static-file copies. Each Compile call queues
 * one object onto the thread pool, where CompileService runs dotnet, msbuild or csc, and records a
 * ManualResetEvent in the events list. EndBuildService waits on those events and then returns the
 * shared succeeded flag, which PrintOutput clears under a lock when an exit code is non-zero.
 * Compiles must therefore be queued before EndBuildService is called, or their results are not
 * counted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Linq;
using System.Security;

namespace EldeRen.Builder
{
	public class CSharpPlatformBuilder : PlatformBuilder
	{
		/// <summary>
		/// Used as both the worker and completion-port thread limit, and only when compiling with
		/// csc rather than MSBuild; ThreadPool.SetMaxThreads changes the limit for the whole
		/// process.
		/// </summary>
		internal const int MAX_COMPILER_THREADS = 10;

		/// <summary>
		/// Used together with DOTNET_BUILD and DOTNET_NOLOGO when the msbuild variable names the
		/// dotnet driver: the command becomes "dotnet build -nologo" instead of the msbuild
		/// executable with /nologo.
		/// </summary>
		internal const string DOTNET = "dotnet";
		internal const string DOTNET_BUILD = "build";
		internal const string DOTNET_NOLOGO = "-nologo";

		/// <summary>
		/// Cleared when one of this builder's compiles fails; EndBuildService returns it.
		/// </summary>
		private bool succeeded = true;

		/// <summary>
		/// True only for the CSHARP or NETCORE generators outside a reorganization; StartBuild
		/// queues static-file copies only when it is set.
		/// </summary>
		public bool isWebApp;
		public bool isNetCore;

		/// <summary>
		/// Passed to every CSharpObjectBuildDescription this builder creates, so all inner and
		/// outer descriptions share one table.
		/// </summary>
		private Hashtable objCalledInfo;
		private BuildType assemblyBuildType;
		private string infoFileName;
		public string staticPath;
		public string helpPath;
		public string webStaticFiles;
		public string webStaticDirectories;

		public Dictionary<string, string> bldConfigOptions;
		public AssemblyBuilderMonitor monitor;
		/// <summary>
		/// Holds one event per queued compile; CompileService sets each event when its compile
		/// finishes, and EndBuildService blocks until all are set.
		/// </summary>
		List<ManualResetEvent> events = new List<ManualResetEvent>();

		public CSharpPlatformBuilder(short generatorNo, ListDictionary vars, BuildType assemblyBuildType, string infoFileName, string staticPath,
			string helpPath, string webStaticFiles, string webStaticDirectories, bool isReorg, Dictionary<string, string> otherConfigOptions, AssemblyBuilderMonitor monitor)
			: base(vars)
		{

			this.isWebApp = (generatorNo == (int)Generators.CSHARP || generatorNo == (int)Generators.NETCORE) && !isReorg;
			this.isNetCore = generatorNo == (int)Generators.NETCORE;
			this.objCalledInfo = new Hashtable();
			this.assemblyBuildType = assemblyBuildType;
			this.infoFileName = infoFileName;

			// staticPath must be non-null, because NormalizePath returns it unchanged and ToLower
			// is called on the result.
			string normalizedPath = NormalizePath(staticPath);

			// A static path given as an http or https URL becomes empty, which makes StartBuild
			// skip every static copy.
			if (normalizedPath.ToLower().StartsWith("http://") || normalizedPath.ToLower().StartsWith("https://"))
				normalizedPath = string.Empty;

			this.staticPath = normalizedPath;
			this.helpPath = helpPath;
			this.webStaticFiles = webStaticFiles;
			this.webStaticDirectories = webStaticDirectories;
            this.bldConfigOptions = otherConfigOptions;
			this.monitor = monitor;

			// Under MSBuild the thread pool keeps its own limits.
			if (!GxBaseBuilder.CompileWithMSBuild)
			{
				try
				{
					ThreadPool.SetMaxThreads(MAX_COMPILER_THREADS, MAX_COMPILER_THREADS);
				}
				catch (SecurityException)
				{

				}
			}
		}

		/// <summary>
		/// The target must derive from CSharpObjectBuildDescriptionBase, or the cast throws
		/// InvalidCastException.
		/// </summary>
		public override bool Make(ObjectBuildDescription target, CalledObjectCollection sourcesToInclude, string appNameSpace)
		{
			return ((CSharpObjectBuildDescriptionBase)target).Make(sourcesToInclude, appNameSpace, assemblyBuildType, this.infoFileName);
		}

		internal override void ProcessExternalReferences(ObjectBuildDescription target, Dictionary<string, ObjectReference> callTreeExternalReferences)
		{
			// A null or empty reference table, or a null target, adds nothing.
			if (callTreeExternalReferences != null && callTreeExternalReferences.Count > 0 && target != null)
			{
				target.References.AddRange(callTreeExternalReferences.Values);
			}
		}

		private string NormalizePath(string path)
		{
			return path;
		}

		/// <summary>
		/// A null root never excludes anything. Otherwise, references with IsBC set are dropped
		/// unless the root is a data provider or a command-line main procedure.
		/// </summary>
		internal override Boolean ExcludeReference(ObjectBuildDescription rootObj, ObjectReference objRef)
		{
			return rootObj != null && objRef.IsBC && !rootObj.IsDataProvider() && !rootObj.IsProcMainCommandLine();
		}

		/// <summary>
		/// For copy-type references, arguments is cast to string and becomes the copy target path,
		/// so passing any other type throws.
		/// </summary>
		public override ObjectBuildDescription GetNewObjectBuildDescription(ObjectReferenceType type, Object arguments)
		{
			if (type == ObjectReferenceType.InnerRef ||
				type == ObjectReferenceType.OuterRef)
				return new CSharpObjectBuildDescription(this.objCalledInfo, this, type);
			else
				return new CSharpCopyObjectBuildDescription(this, type, (string)arguments);
		}
		/// <summary>
		/// Copies are not done here; they are registered on obd as post-build references. Any
		/// exception is printed and does not stop the build, and that includes a null file or
		/// folder list.
		/// </summary>
		public override void StartBuild(ObjectBuildDescription obd, MainInfoStore mainInfo, bool isReorg)
		{
			base.StartBuild(obd, mainInfo, isReorg);

			if (isWebApp)
			{
				try
				{
					if (!String.IsNullOrEmpty(this.staticPath))
					{
						// Empty entries, and an empty setting, add no copy.
						foreach (string file in webStaticFiles.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
						{
							obd.addPostBuildReference(new ObjectReference(file, staticPath, ObjectReferenceType.Copy));
						}
						// Unlike the file list, empty entries are kept here, so an empty setting
						// still calls CopyFolder once with an empty folder name.
						foreach (string folder in webStaticDirectories.Split(';'))
						{

							CopyFolder(folder, staticPath + "\\" + folder, obd);
						}

						foreach (string filename in Directory.GetFiles(".", "*" + IMAGES_TXT))
						{
							// Replace removes every occurrence of IMAGES_TXT, and the prefix keeps
							// the ".\" that Directory.GetFiles returns; the Resources folder is
							// named after that prefix.
							string imageDir = filename.Replace(IMAGES_TXT, "");
							CopyFolder(imageDir + "Resources", staticPath + "\\" + imageDir + "Resources", obd);
						}
						try
						{
							if (Directory.Exists("Help"))
							{
								CopyFolder("Help", staticPath + "\\" + helpPath, obd);
							}
						}
						catch
						{ //leave it running in case of error
						}

					}
				}
				catch (Exception e)
				{
					Console.WriteLine("Error building " + e.Message + e.StackTrace);
				}
			}
		}

		/// <summary>
		/// Forwards to the five-argument overload with the pattern "*.*" and this builder's
		/// staticPath.
		/// </summary>
		public void CopyFolder(string Src, string Dst, ObjectBuildDescription obd)
		{
			CopyFolder(Src, Dst, obd, "*.*", this.staticPath);
		}

		public override void EndBuild(ObjectBuildDescription obd)
		{
			base.EndBuild(obd);
		}

		/// <summary>
		/// WaitHandle.WaitAll accepts at most 64 handles. For 64 or more events, for example 70
		/// queued compiles, the handles are waited on one at a time. succeeded is read only after
		/// every worker has signalled.
		/// </summary>
		public override bool EndBuildService()
		{
			if (events.Count >= 64)
			{
				foreach (ManualResetEvent e in events)
				{
					e.WaitOne();
				}
			}
			else if (events.Count > 0)
			{
				WaitHandle.WaitAll(events.ToArray());
			}
			return succeeded;
		}

		public override void BeforeBuild(string appNamespace, bool isReorg, bool anySDT)
		{
			// Only the MSBuild path prepares a shared project here. A reorganization builds the
			// "Reorganization" project, a normal build with SDTs builds "{appNamespace}.Common",
			// and a normal build without SDTs does nothing. The platform builder used comes from a
			// fresh AssemblyBuilder with empty variables, not from this instance.
			if (GxBaseBuilder.CompileWithMSBuild)
			{
				AssemblyBuilder ab = new AssemblyBuilder(new ListDictionary(), infoFileName, 0, isReorg);
				CSharpObjectBuildDescription csharpObjDesc = new CSharpObjectBuildDescription();
				PlatformBuilder builder = ab.GetPlatformBuilder();
				csharpObjDesc.LoadPlatformInfo(builder, ObjectReferenceType.InnerRef);
				if (isReorg)
				{
                    csharpObjDesc.LoadCommon("Reorganization");
                    csharpObjDesc.BuildCSProjFromRsp(ab, appNamespace, csharpObjDesc, new List<string> { csharpObjDesc.AssemblyShortName }, isReorg);
				}
				else
				{
					if (anySDT)
					{
						csharpObjDesc.LoadCommon($"{appNamespace}.Common");
						csharpObjDesc.BuildCSProjFromRsp(ab, appNamespace, csharpObjDesc, new List<string> { csharpObjDesc.AssemblyShortName }, false);
					}
				}
				
				
			}
		}

		/// <summary>
		/// Always returns true; a failed compile shows up only through succeeded at
		/// EndBuildService.
		/// </summary>
		internal bool Compile(string objName)
		{
			ThreadPoolObj o = new ThreadPoolObj();
			o.ObjectID = objName;
			o.Signal = new ManualResetEvent(false);
			// The event is registered before the work is queued, so a later EndBuildService call
			// cannot miss a compile that has not started yet.
			this.events.Add(o.Signal);

			ThreadPool.QueueUserWorkItem(new WaitCallback(CompileService), o);
			return true;
		}

		void CompileService(object stateInfo)
		{
			ThreadPoolObj o = stateInfo as ThreadPoolObj;

			if (o != null)
			{
				string output;
				int exitCode;

				if (GxBaseBuilder.CompileWithMSBuild)
				{
					string msbuildPath = getenv("msbuild");

					// The project path is BUILD_DIR/FullnameToFilename(id)/CsprojFullName(id). The
					// "dotnet" prefix is matched case-insensitively, and the configuration comes
					// from the "configuration" variable.
					if (!string.IsNullOrEmpty(msbuildPath) && msbuildPath.StartsWith(DOTNET, StringComparison.OrdinalIgnoreCase))
						exitCode = exec(DOTNET, $"{DOTNET_BUILD} {DOTNET_NOLOGO} /p:Configuration={getenv("configuration")} /v:q {Path.Combine($"{Path.Combine(CSharpBuilderHelper.BUILD_DIR, CSharpBuilderHelper.FullnameToFilename(o.ObjectID))}", CSharpBuilderHelper.CsprojFullName(o.ObjectID))}", ".", out output);
					else
						exitCode = exec(getenv("msbuild"), $"{GxBaseBuilder.NOLOGO} /p:Configuration={getenv("configuration")} /v:q {Path.Combine($"{Path.Combine(CSharpBuilderHelper.BUILD_DIR, CSharpBuilderHelper.FullnameToFilename(o.ObjectID))}", CSharpBuilderHelper.CsprojFullName(o.ObjectID))}", ".", out output);
				}
				else
				{
					// csc reads the options from a response file, named FullnameToFilename(id)
					// plus ".rsp", in the working directory.
					exitCode = exec(getenv("csc"), GxBaseBuilder.NOLOGO + " @" + CSharpBuilderHelper.FullnameToFilename(o.ObjectID) + ".rsp", ".", out output);
				}

				PrintOutput(o.ObjectID, exitCode, output);
				// The signal is set only after PrintOutput, so waiters resume after succeeded has
				// been updated.
				o.Signal.Set();
			}
		}


		/// <summary>
		/// The lock on this instance stops output from parallel pool threads from interleaving, and
		/// it serializes writes to succeeded.
		/// </summary>
		[MethodImplAttribute(MethodImplOptions.Synchronized)]
		void PrintOutput(string objName, int exitCode, string output)
		{
			if (exitCode == 0)
			{
				Console.WriteLine("Compiling {0}...success", objName);
			}
			else
			{
				Console.WriteLine("Compiling {0}...failed ( error code={1})\n{2}", objName, exitCode, output);
				succeeded = false;
			}
		}
		/// <summary>
		/// Work-item state that pairs an object name with the event its worker sets when the
		/// compile is done.
		/// </summary>
		class ThreadPoolObj
		{
			public string ObjectID;
			public ManualResetEvent Signal;
		}
	}
	/// <summary>
	/// Builds by copying the sources to a fixed target path rather than compiling them.
	/// </summary>
	public class CSharpCopyObjectBuildDescription : CSharpObjectBuildDescriptionBase
	{
		private string targetPath;
		public CSharpCopyObjectBuildDescription(CSharpPlatformBuilder platformBuilder, ObjectReferenceType type, string targetPath) : base(platformBuilder, type)
		{
			this.targetPath = targetPath;
		}

		/// <summary>
		/// Ignores the path, monitor, stores and build type, and always reports success.
		/// </summary>
		public override bool Load(string objName, string path, AssemblyBuilderMonitor monitor, ObjectNamesStore objNames, MainInfoStore mains, BuildType assemblyBuildType, bool isWebGenerator, bool isNetDeveloperMenu, string staticPath)
		{
			name = objName;
			this.isTarget = true;
			this.callingStubName = "";
			this.isWebGenerator = isWebGenerator;
			return true;
		}
		protected override string buildTargetName(string name, string targetType)
		{
			// targetPath is concatenated without a separator, so it must end with one; for " A.B "
			// the result is targetPath plus FullnameToFilename("A.B").
			return targetPath + CSharpBuilderHelper.FullnameToFilename(name.Trim());
		}

		protected override string buildSourceName(string name)
		{
			return name.Trim();
		}
		/// <summary>
		/// Each source is queued as a copy to targetPath plus its SourceName, and the result is
		/// whatever copyFiles reports.
		/// </summary>
		public override bool Make(CalledObjectCollection sourcesToInclude, string appNameSpace, BuildType assemblyBuildType, string infoFileName)
		{

			foreach (CalledObject co in sourcesToInclude)
			{
				addFileToCopy(co.SourceName, targetPath + co.SourceName);
			}
			return copyFiles();
		}
	}
}
