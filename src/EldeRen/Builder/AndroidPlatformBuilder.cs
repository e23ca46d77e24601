/*
 * Compiles the Java sources of a target with javac. At StartBuild the platform builder sets the
 * target to forced build, unless SYNCHRONIZEALL is "y". It then adds a reference for each pending
 * .gxc compile marker whose object appears in the last call tree, and turns the additionalClasses
 * list into leaf references. Each object's build description receives the package prefix,
 * compilePath, generatorNo and modelNo from the builder, and reads the builder's CursorClases.
 * Make keeps the .java sources whose .class is missing or stale, runs javac once per batch, and
 * deletes the .gxc markers of each batch that compiled.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;

namespace EldeRen.Builder
{
	public class AndroidPlatformBuilder: PlatformBuilder
	{
		public short generatorNo, modelNo;
		public string destinationPath, staticPath, compilePath, helpPath;
        public bool distributedExecution, distributedExecutionWIN;
		public string additionalClasses;
		public string additionalFiles;
		public string package;
		public AssemblyBuilderMonitor monitor;

		public string strSynchronize;
		protected const string PACKAGE = "PATHPACK";
		protected const string MAIN_CALLTREE_FILE = "LastCallTree.info";
		string[] callTreeElements;
		/// <summary>
		/// Set to false only when SYNCHRONIZEALL is "y"; nothing else in this class reads it.
		/// </summary>
		public bool forceCopy = true;
		/// <summary>
		/// Keyed by source path. Each value is an ArrayList whose element 0 is the source name and
		/// whose later elements are class paths without ".class"; MustCompileSource reads it.
		/// </summary>
		public Hashtable CursorClases=new Hashtable();

		public AndroidPlatformBuilder(short generatorNo, 
			short modelNo, 
			string destinationPath, string staticPath, string helpPath,
			bool distributedExecution, bool distributedExecutionWIN, 
			string additionalClasses, string additionalFiles,
			string compilePath,
			bool isReorg,
			ListDictionary vars, AssemblyBuilderMonitor monitor):base(vars)
		{
			this.generatorNo = generatorNo;
			this.modelNo = modelNo;
			this.destinationPath = destinationPath;
			this.staticPath = staticPath;
			this.helpPath = helpPath;
			this.distributedExecution = distributedExecution;
            this.distributedExecutionWIN = distributedExecutionWIN;
			this.additionalClasses = additionalClasses;
			this.additionalFiles = additionalFiles;
			this.compilePath = compilePath;
			this.monitor = monitor;

			package = getenv(PACKAGE, "");
		}

		public override bool Make(ObjectBuildDescription target, CalledObjectCollection sourcesToInclude, string appNameSpace)
		{
			return ((AndroidObjectBuildDescriptionBase)target).Make(sourcesToInclude);
		}
		public override ObjectBuildDescription GetNewObjectBuildDescription(ObjectReferenceType type, object arguments)
		{
			return new AndroidObjectBuildDescription(this, type);
		}

		public override void StartBuild(ObjectBuildDescription obd, MainInfoStore mainInfo, bool isReorg)
		{

			base.StartBuild(obd, mainInfo,isReorg);

			strSynchronize = System.Environment.GetEnvironmentVariable("SYNCHRONIZEALL");
			// Only the exact value "y" skips the forced build; a missing variable, or any other
			// value, forces it and scans for compile markers.
			if (strSynchronize == "y")
			{
				this.forceCopy = false;
			}
			else
			{
				obd.Force = true;
				this.addObjectToCompile(obd,mainInfo,isReorg);
			}
			// Empty entries, and an empty additionalClasses, add no reference.
			foreach (string clas in additionalClasses.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				obd.addReference(new ObjectReference(clas, ObjectReferenceType.Leaf));
			}
		}
		/// <summary>
		/// getMainCallTree must run first, because isInMainCallTree reads the callTreeElements
		/// array it fills.
		/// </summary>
		public void addObjectToCompile(ObjectBuildDescription obd, MainInfoStore mainInfo, bool isReorg)
		{
			getMainCallTree(isReorg);
			string compileFile;
			// With compilePath "c:\cmp\", generatorNo 28 and modelNo 3, the prefix is
			// "c:\cmp\compile28_3_". compilePath is concatenated as given, so it needs its
			// trailing separator.
			string compileName = compilePath +"compile"+ generatorNo + "_" + modelNo + "_";
			if (Directory.Exists(compilePath))
			{
				foreach (string file in Directory.GetFiles(compilePath, "*.gxc"))
				{	
					if (file.Contains(compileName))
					{
						// Cuts at the last ".gxc" and removes the prefix, so
						// "c:\cmp\compile28_3_abc.gxc" yields "abc".
						compileFile = file.Remove(file.LastIndexOf(".gxc")).Replace(compileName, "");
						if (isInMainCallTree(compileFile, mainInfo))
						{
							obd.addReference(new ObjectReference(compileFile, null, ObjectReferenceType.InnerRef,true));
						}
					}
				}
			}
			else
				System.Console.WriteLine("CompilePath not exists " + compilePath);
		}

		private void getMainCallTree(bool isReorg)
		{
			// The file name is relative, so it is looked up in the current directory. In a
			// reorganization, or when the file is missing, the array is empty, isInMainCallTree
			// returns false for every marker, and no compile references are added.
			if (File.Exists(MAIN_CALLTREE_FILE)&&!isReorg)
			{
				callTreeElements = File.ReadAllLines(MAIN_CALLTREE_FILE);
			}
			else
			{
				callTreeElements = new string[0];
			}
		}

		/// <summary>
		/// An entry matches in one of three ways. Its main name, with backslashes turned to dots,
		/// equals compileFile. compileFile starts with the lowercased entry. Or, for "sdsvc" files,
		/// the name with "sdsvc_" removed contains the entry. For entry "Foo.Bar", GetMainName
		/// receives "foo\bar".
		/// </summary>
		private bool isInMainCallTree(string compileFile,MainInfoStore mainInfo)
		{
			string mainName;
			foreach (string call in callTreeElements)
			{
				mainName = mainInfo.GetMainName(call.Replace('.', '\\').ToLower());
				if (mainName != null && mainName.Replace('\\', '.').Equals(compileFile))
					return true;

				if (compileFile.StartsWith(call.ToLower()))
					return true;

				if (compileFile.StartsWith("sdsvc") || compileFile.Contains(".sdsvc_"))
				{
					if (compileFile.Replace("sdsvc_", "").Contains(call.ToLower()))
						return true;
				}
			}
			return false;
		}

		public override void EndBuild(ObjectBuildDescription obd)
		{
			base.EndBuild(obd);
		}

	}

	public abstract class AndroidObjectBuildDescriptionBase : ObjectBuildDescription
	{
		protected AndroidPlatformBuilder platformBuilder;
		protected ObjectReferenceType type;
		public abstract bool Make(CalledObjectCollection sourcesToInclude);

		public AndroidObjectBuildDescriptionBase(AndroidPlatformBuilder platformBuilder, ObjectReferenceType type):this(platformBuilder,type,true)
		{
		}


		public AndroidObjectBuildDescriptionBase(AndroidPlatformBuilder platformBuilder, ObjectReferenceType type, bool isTarget)
		{
			this.platformBuilder = platformBuilder;
			this.type = type;
			this.isTarget = false;
		}



		/// <summary>
		/// The javac command line is JAVAC (default "javac") with CFLAGS (default "-O").
		/// "-J-Xmx512m" is added only when CFLAGS does not already mention Xmx, followed by the
		/// "-classpath" value and source/target 1.8. The call returns javac's exit code.
		/// </summary>
		protected int compile(string objName, string sources)
		{
			string JAVAC = platformBuilder.getenv("JAVAC", "javac");
			string XMX = " ";
			if (!platformBuilder.getenv("CFLAGS", "-O").Contains("Xmx"))
				XMX = " -J-Xmx512m ";

			string sourceTarget = " -source 1.8 -target 1.8 ";
			string CFLAGS = platformBuilder.getenv("CFLAGS", "-O") + XMX + platformBuilder.getenv("-classpath", "") + sourceTarget;

            string tempFile = "";
			bool mustDelete = false;
			// A source list over 30000 characters is written to a temporary file and passed as an
			// @file argument, which keeps the command line short. The temporary file is deleted
			// after javac exits.
			if (sources.Length > 30000)
			{
				tempFile = Path.GetTempFileName();	
				File.WriteAllText(tempFile, sources);
				sources = "@\"" + tempFile + "\"";
				mustDelete = true;
			}
            Process p = exec(JAVAC, CFLAGS + " " + sources, ".");
			p.Start();
			// stderr is read to the end before WaitForExit and stdout is drained in the
			// background, so a full pipe cannot block javac.
			p.StandardOutput.ReadToEndAsync();
			string error = p.StandardError.ReadToEnd();
			p.WaitForExit();
			int r = p.ExitCode;
			if (mustDelete)
				File.Delete(tempFile);
			if (r != 0)
				System.Console.WriteLine(error);
			return r;
		}

		/// <summary>
		/// The process is only configured, not started. Both streams are redirected so that compile
		/// can read them, and the caller must call Start.
		/// </summary>
		protected Process exec(string file, string args, string wd)
		{
            return new Process
            {
                StartInfo =
                        {
                            FileName = file,
                            Arguments = args,
                            WorkingDirectory = wd,
                            CreateNoWindow = false,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                        }
            };
		}
	}

	public class AndroidObjectBuildDescription : AndroidObjectBuildDescriptionBase
	{
		string package, compilePath;
		short modelNo, generatorNo;

		public AndroidObjectBuildDescription(AndroidPlatformBuilder platformBuilder, ObjectReferenceType type)
			: base(platformBuilder, type)
		{
			package = platformBuilder.package;
			compilePath = platformBuilder.compilePath;
			modelNo = platformBuilder.modelNo;
			generatorNo = platformBuilder.generatorNo;
		}
		/// <summary>
		/// Leaf references, such as additional classes and dependency names, are only given a name
		/// and are not loaded.
		/// </summary>
		public override bool Load(string objName, string path, AssemblyBuilderMonitor monitor, ObjectNamesStore objNames, MainInfoStore mains, BuildType assemblyBuildType, bool isWebGenerator, bool isNetDeveloperMenu, string staticPath)
		{
			name = objName;
			if (type == ObjectReferenceType.Leaf)
				return true;

			return base.Load(objName, path, monitor, objNames, mains, assemblyBuildType, isWebGenerator, isNetDeveloperMenu, staticPath);
		}

		public override bool Make(CalledObjectCollection sourcesToInclude)
		{
			IEnumerator enumerator = sourcesToInclude.GetEnumerator();
			bool res = true;
            int r = 0;
			string compileFiles = "";
			// Without BLOCKSIZE, all sources go into one batch. With BLOCKSIZE 2 and five sources,
			// the batches hold 2, 2 and 1 files. A non-numeric BLOCKSIZE makes int.Parse throw.
			int maxCompile = int.MaxValue;

			string strMaxCompile = Environment.GetEnvironmentVariable("BLOCKSIZE");
			if (strMaxCompile != null)
			{
				maxCompile = int.Parse(strMaxCompile);
			}

			int cont = 0;
			ArrayList compileList=new ArrayList();
			
			enumerator.Reset();
			while (enumerator.MoveNext())
			{
				string s = ((CalledObject)enumerator.Current).SourceName;
				if (s.EndsWith(".java") && !s.EndsWith("developermenu.java"))
				{
					// "a.b.c.java" becomes "a\b\c.java", and the class tested is "a\b\c.class".
					// Files ending in "developermenu.java" are never compiled here.
					s  = s.Substring(0, s.Length - 5).Replace('.', '\\') + ".java";
					string targetToTest = s.Substring(0, s.Length - 5) + ".class";
					if (MustCompileSource(s,targetToTest))
					{
						compileFiles = compileFiles + s + " ";

						cont+=1;
						if (cont == maxCompile)
						{
							compileList.Add(compileFiles);
							cont=0;
							compileFiles = "";
						}
					}
				}
			}

			if (!string.IsNullOrEmpty(compileFiles))
			{
				compileList.Add(compileFiles);
			}
			if (compileList.Count==0)
			{
				return true;
			}

			// Every batch is compiled even after an earlier one fails. Markers are deleted only
			// for batches whose javac exit code is 0.
			foreach (string s in compileList)
			{
				r = this.compile(FullName, s);
				if (r != 0)
				{
					res = false;
				}
				else
				{
					// The batch string ends with a space, so Split leaves a trailing empty entry,
					// which deleteCompileFiles skips.
					string[] com = s.Split(' ');
					deleteCompileFiles(compilePath,package,generatorNo,modelNo,com);
				}
			}

			if (!res)
				System.Console.WriteLine("failed ( error code="+ r + ")");
			return res;
		}

		/// <summary>
		/// Reverses the name mapping: removes the package text, drops ".java" and turns backslashes
		/// into dots. With an empty package, generator 28 and model 3, "a\b.java" deletes
		/// compilePath + "compile28_3_a.b.gxc".
		/// </summary>
		private void deleteCompileFiles(string compilePath,string package, short generatorNo, short modelNo, string[] compileFiles)
		{
			foreach (string file in compileFiles)
			{
				if (file.Length > 0)
				{
					string newFile = file;
					if (package.Length > 0)
					{
						newFile = file.Replace(package, "");
					}
					if (Directory.Exists(compilePath))
					{
						File.Delete(compilePath + "compile" + generatorNo + "_" + modelNo + "_" + newFile.Substring(0, newFile.Length - 5).Replace('\\', '.') + ".gxc");
					}
					
				}
			}
		}

		/// <summary>
		/// A missing source prints a message and is skipped, and a missing class forces
		/// compilation. A source with a CursorClases entry is also compiled when any class listed
		/// after element 0 is older than the source. Otherwise the source and class write times are
		/// compared.
		/// </summary>
		private bool MustCompileSource(string sourceName, string className)
		{
			if (!File.Exists(sourceName))
			{
				Console.WriteLine(sourceName + " is unavailable");
				return false;
			}

			if (!File.Exists(className))
				return true;


			if (platformBuilder.CursorClases.Contains(sourceName))
			{
				for(int i=1; i < ((ArrayList) platformBuilder.CursorClases[sourceName]).Count; i++)
				{ // FIRST POSITION IN ARRAY LIST IS THE SOURCE NAME OF THE CLASS
					if (File.GetLastWriteTime(sourceName) > File.GetLastWriteTime((System.String)((ArrayList)platformBuilder.CursorClases[sourceName])[i] + ".class"))
						return true;
				}
				
			}

			return (File.GetLastWriteTime(sourceName) > File.GetLastWriteTime(className));
		}


		protected override void endStateLoad(string path, string objType, string id, ObjectNamesStore objNames, MainInfoStore mains, string mainType, BuildType assemblyBuildType)
		{
			try
			{

				isTarget = false;
				// Only main objects get a calling stub name; every other object gets "".
				bool isMainObject = mains.IsMainObjectByTypeId(objType, id);

				// Web and trn mains, and mains with an empty mainType, get no stub reference.
				if (isMainObject && objType != "web" && objType != "trn" && !String.IsNullOrEmpty(mainType))
				{
					string nameStub;

					// The stub name drops the first character of the last path segment: "dir\pfoo"
					// becomes "dir\foo", and "pfoo" becomes "foo".
					if (name.Contains("\\"))
					{
						int pos = name.LastIndexOf("\\");
						nameStub = name.Substring(0, pos + 1) + name.Substring(pos + 2);
					}
					else
					{
						nameStub = name.Substring(1);
					}

					addReference(References, new ObjectReference(nameStub, ObjectReferenceType.InnerRef));
				}

				if (isMainObject)
				{
					callingStubName = buildStubName(objType, mainType, name);
				}
				else
					callingStubName = "";
			}
			catch
			{
				// Any failure while loading is reported with this generic message, which includes
				// only the path.
				throw new Exception("Failed to load" + path + ".");
			}
		}

		protected override void stateLineLoad(ArrayList pred, string objType, ObjectBuildDescription obd)
		{
			// pred comes from SReader: pred[0] is the predicate name plus "(". Elements 2 to 4 are
			// lists whose element 0 is the "[" marker, so names start at index 1. Element 2 is
			// used only when one of the distributed execution flags is set.
			if ((string)pred[0] == "ij_object_dependency(")
			{
				for (int i = 2; i <= 4; i++)
				{
					if (i == 2 && !platformBuilder.distributedExecution && !platformBuilder.distributedExecutionWIN)
						continue;

					ArrayList tempNames = (ArrayList)pred[i];
					for (int j = 1; j < tempNames.Count; j++)
					{
						addReference(references, new ObjectReference((string)tempNames[j], ObjectReferenceType.Leaf));
					}
				}
			}
		}

		protected override string buildTargetName(string name, string targetType)
		{
            // The trimmed name gets the package prefix from PATHPACK, which may be "".
            return package + name.Trim() + ".class";
		}

		protected override string buildSourceName(string name)
		{
			return package + name.Trim() + ".java";
		}

		protected override string buildStubName(string objType, string mainType, string name)
		{
			// Web, trn and HTTP mains get no stub source; the empty string stands for no stub.
			if (objType != "web" && objType != "trn" && mainType != "HTTP")
			{
				return package + classLetter(objType, true, isWebGenerator) + name.Substring(1) + ".java";
			}
			return "";
		}

		public override bool needCurrentObjectReference()
		{
			// An object named exactly "Reorganization" does not reference itself; every other
			// object does.
			if (name.Equals("Reorganization"))
				return false;
			return true;
		}

	}
}
