/*
 * Decides which Java sources must be recompiled, compiles them, and collects files to copy for web
 * or distributed builds. Load, stateLineLoad and endStateLoad add references as an object's state
 * is read: leaf dependencies, class files and scripts to copy, and an inner reference and stub
 * name for main objects. stateLineLoad also fills the platform builder's shared CursorClases
 * table, which MustCompileSource reads to detect stale classes. Make first queues copies, then
 * compiles stale sources in blocks, runs a web-service generator on "_services" sources, deletes
 * the compile markers of compiled blocks and, for web apps, copies the results.
 */
using System;
using System.Collections;
using System.IO;

namespace EldeRen.Builder
{
	/// <summary>
	/// Al leer un objeto se analiza si su clase tiene que ser compilada o si ya lo fue
	/// </summary>
	public class JavaObjectBuildDescription : JavaObjectBuildDescriptionBase
	{
		string package;
		string compilePath;
		short modelNo;
		short generatorNo;

		/// <summary>
		/// The settings are copied once at construction, so later changes to these platform builder
		/// fields are not seen here.
		/// </summary>
		public JavaObjectBuildDescription(JavaPlatformBuilder platformBuilder, ObjectReferenceType type):base(platformBuilder, type)
		{
			package = platformBuilder.package;
			compilePath = platformBuilder.compilePath;
			modelNo = platformBuilder.modelNo;
			generatorNo = platformBuilder.generatorNo;
		}

		public override bool Load(string objName, string path, AssemblyBuilderMonitor monitor, ObjectNamesStore objNames, MainInfoStore mains, BuildType assemblyBuildType, bool isWebGenerator, bool isNetDeveloperMenu, string staticPath)
		{
			name = objName;
			// For web apps the object's own class file is queued for the servlet directory, even
			// when the reference is a leaf.
			if (platformBuilder.isWebApp)
				addPostBuildReference(references, new ObjectReference(package + objName + ".class", platformBuilder.destinationPath, ObjectReferenceType.Copy));
			// Leaf references succeed without reading state; all other types go through the base
			// Load.
			return (ReferenceType == ObjectReferenceType.Leaf) ||
				base.Load(objName, path, monitor, objNames, mains, assemblyBuildType, isWebGenerator, isNetDeveloperMenu, staticPath);
		}

		public override bool Make(CalledObjectCollection sourcesToInclude)
		{
			IEnumerator enumerator = sourcesToInclude.GetEnumerator();

			// This first pass only queues copies; the enumerator is reset before the compile pass.
			if (platformBuilder.isWebApp || platformBuilder.distributedExecution)
			{
				while (enumerator.MoveNext())
				{
					string source = ((CalledObject) enumerator.Current).SourceName;
					// The part after the last backslash, used to skip developermenu.java.
					string file = source.Substring(source.LastIndexOf('\\') + 1);
					
					if (source.EndsWith(".java") && !file.Equals(@"developermenu.java"))
					{
						// Dots in the name become folders: "mod.proc.java" becomes
						// "mod\proc.java", and the queued class is "mod\proc.class".
						source = source.Substring(0, source.Length - 5).Replace('.', '\\') + ".java";
						// The package prefix is added only when the path does not already contain
						// it and the package is not empty.
						if (source.Contains(package) || package.Length == 0)
							addPostBuildReference(references, new ObjectReference(source.Substring(0, source.Length - 5) + ".class", platformBuilder.destinationPath, ObjectReferenceType.Copy));
						else
							addPostBuildReference(references, new ObjectReference(package + source.Substring(0, source.Length - 5) + ".class", platformBuilder.destinationPath, ObjectReferenceType.Copy));
					}
					else if (source.EndsWith(".class"))
					{
						source = source.Substring(0, source.Length - 6).Replace('.', '\\') + ".class";
						if (source.Contains(package) || package.Length == 0)
							addPostBuildReference(references, new ObjectReference(source, platformBuilder.destinationPath, ObjectReferenceType.Copy));
						else
							addPostBuildReference(references, new ObjectReference(package + source, platformBuilder.destinationPath, ObjectReferenceType.Copy));
					}
					else if (!file.Equals(@"developermenu.java"))
					{
						// Any other file, such as a script or image, goes to the static content
						// directory.
						addPostBuildReference(references, new ObjectReference(source, platformBuilder.staticPath, ObjectReferenceType.Copy));
					}
				}
			}

			bool ok = true;
			int exitCode = 0;
			string errorCode = "";
			string bloqueSourcesCompile = "";
			// The BLOCKSIZE variable caps sources per compiler call; when unset everything goes in
			// one call. With BLOCKSIZE=2 and five stale sources the blocks hold 2, 2 and 1. A
			// value of zero or less is never matched, so it also gives one block; a non-numeric
			// value makes int.Parse throw.
			int BLOCKSIZE = int.MaxValue;
			string blkSize = Environment.GetEnvironmentVariable("BLOCKSIZE");
			if (blkSize != null)
				BLOCKSIZE = int.Parse(blkSize);
			int blockCountSources = 0;
			ArrayList parametrosCompilacion = new ArrayList();
			ArrayList sourcesWS = new ArrayList();

			// The first pass may have used up the enumerator, so it is rewound.
			enumerator.Reset();

			while (enumerator.MoveNext())
			{
				string source = ((CalledObject) enumerator.Current).SourceName;
				string file = source.Substring(source.LastIndexOf('\\') + 1);
				if (source.EndsWith(".java") && !file.Equals(@"developermenu.java"))
				{
					source = source.Substring(0, source.Length - 5).Replace('.', '\\') + ".java";
					
					string classname = source.Substring(0, source.Length - 5) + ".class";

					if (MustCompileSource(source, classname))
					{
						// Web-service sources are compiled in the normal block too; wsgen runs on
						// them afterwards.
						if (source.EndsWith("_services.java"))
						{
							sourcesWS.Add(source);
						}
						// Each source is followed by a space, which also separates them on the
						// compiler command line.
						bloqueSourcesCompile += source + " ";
						blockCountSources++;
						if (blockCountSources == BLOCKSIZE)
						{
							parametrosCompilacion.Add(bloqueSourcesCompile);
							blockCountSources = 0;
							bloqueSourcesCompile = "";
						}
					}
				}
			}

			if (!string.IsNullOrEmpty(bloqueSourcesCompile))
			{
				parametrosCompilacion.Add(bloqueSourcesCompile);
			}

			// With nothing stale, Make returns here, so neither the web-service step nor copyFiles
			// runs.
			if (parametrosCompilacion.Count == 0)
				return true;

			foreach (string bloque in parametrosCompilacion)
			{
				// Every block is compiled even after one fails; errorCode keeps the last non-zero
				// exit code.
				exitCode = compile(FullName, bloque);
				if (exitCode != 0)
				{
					errorCode = exitCode.ToString();
					ok = false;
				}
				else
				{
					// The trailing space leaves an empty last entry, which deleteCompileFiles
					// skips.
					string[] dataFile = bloque.Split(new char[] { ' ' });
					deleteCompileFiles(compilePath, package, generatorNo, modelNo, dataFile);
				}
			}

			foreach (string sourceWS in sourcesWS)
			{
				// Runs even when a compile block failed.
				exitCode = compileWS(sourceWS);
				if (exitCode != 0)
				{
					errorCode = exitCode.ToString();
					ok = false;
				}
			}

			if(ok)
			{
				if (platformBuilder.isWebApp)
				{
					// Classes generated under the package's jaxws folder are copied along with the
					// queued files.
					if (Directory.Exists(package + "\\jaxws"))
					{
						platformBuilder.CopyFolder(package + "\\jaxws", platformBuilder.destinationPath + package + "\\jaxws", this, "*.class", platformBuilder.destinationPath);
					}
					ok = copyFiles();
				}
			}
			else
			{
				Console.WriteLine("failed ( error code=" + errorCode + ")");
			}
			return ok;
		}

		/// <summary>
		/// Turns each compiled source back into its compile marker name and deletes it. Example:
		/// package "com\x\", generator 11, model 3, file "com\x\mod\proc.java" gives compilePath +
		/// "compile11_3_mod.proc.gxc", the same form addObjectToCompile scans for.
		/// </summary>
		private void deleteCompileFiles(string compilePath, string package, short generatorNo, short modelNo, string[] compileFiles)
		{
			foreach (string file in compileFiles)
			{
				if (file.Length > 0)
				{
					string sCompFile = file;
					if (package.Length > 0)
						sCompFile = file.Replace(package, "");
					File.Delete(compilePath + @"compile" + generatorNo.ToString() + "_" + modelNo.ToString() + "_" + sCompFile.Substring(0, sCompFile.Length - 5).Replace('\\', '.') + ".gxc");
				}
			}
		}		
		
		/// <summary>
		/// A missing source is reported and skipped; a missing class file forces a compile.
		/// Otherwise the source is stale if it is newer than any class listed for it in
		/// CursorClases (entries from index 1) or newer than its own class.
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
				for(int i=1; i<((ArrayList)platformBuilder.CursorClases[sourceName]).Count; i++)
				{
					if (File.GetLastWriteTime(sourceName) > File.GetLastWriteTime((string)((ArrayList)platformBuilder.CursorClases[sourceName])[i]+".class"))
						return true;
				}
			}
			return File.GetLastWriteTime(sourceName) > File.GetLastWriteTime(className);
		}

		/// <summary>
		/// Main objects other than web and trn that have a main type get an inner reference to the
		/// name with the first character after the last backslash removed: "mod\aproc" gives
		/// "mod\proc", "aproc" gives "proc". Any exception becomes a "Failed to load" error naming
		/// the path.
		/// </summary>
		protected override void endStateLoad(string path, string objType, string id, ObjectNamesStore objNames, MainInfoStore mains, string mainType, BuildType assemblyBuildType)
		{        
			try
			{
				this.isTarget = false;
				bool bMain = mains.IsMainObjectByTypeId(objType, id);
				// El tipo "web" va todo incluido en el ARI, la stub es igual al HTML
				if (bMain && objType != "web" && objType != "trn" && mainType != null && mainType.Length > 0)
				{
					string sRef;
					if (name.Contains(@"\"))
					{
						int pos = name.LastIndexOf(@"\");
						string pack = name.Substring(0, pos + 1);
						sRef = pack + name.Substring(pos + 2);
					}
					else
						sRef = name.Substring(1);

					addReference(this.References, new ObjectReference (sRef, ObjectReferenceType.InnerRef));
				}
				if (bMain)
					this.callingStubName = buildStubName(objType, mainType, name);
				else
					this.callingStubName = "";
			}
			catch 
			{
				throw new Exception("Failed to load"+path+".");
			}        		
		}

		/// <summary>
		/// For an ij_object_dependency fact, the lists at pred[2] to pred[4] give leaf
		/// dependencies, each read from index 1; pred[2] counts only in distributed execution.
		/// </summary>
		protected override void stateLineLoad(ArrayList pred, string objType, ObjectBuildDescription obd)
		{
			if ((string) pred[0] == @"ij_object_dependency(")
			{
				for (int i = 2; i <= 4; i++)
				{
					if (i == 2 && (!platformBuilder.distributedExecution && !platformBuilder.distributedExecutionWIN)) continue;
					ArrayList subject = (ArrayList) pred[i];
					for (int j = 1; j < subject.Count; j++)
					{
						addReference(references, new ObjectReference((string) subject[j], ObjectReferenceType.Leaf));
						if (platformBuilder.isWebApp || platformBuilder.distributedExecution)
							addPostBuildReference (references, new ObjectReference (package + subject[j] + ".class", platformBuilder.destinationPath, ObjectReferenceType.Copy));
					}
				}

				// Si es webapp pasar client stubs
				if (platformBuilder.isWebApp || platformBuilder.distributedExecution)
				{
					// The pred[2] classes are also queued for the servlet directory.
					for (int i = 1; i < ((ArrayList) pred[2]).Count; i++)
						addPostBuildReference (references, new ObjectReference (package + ((ArrayList) pred[2])[i] + ".class", platformBuilder.destinationPath, ObjectReferenceType.Copy));
					//la variable pred[3] contiene todos los objetos que estan en la subject y tienen regla parm
					if (((ArrayList) pred[3]).Contains(pred[1]?.ToString() + "_impl")) //el remoto del subject tiene regla parm
						platformBuilder.CursorClases[pred[1]?.ToString() + "_impl.java"] = (ArrayList) pred[2];
					else //el remoto del subject no tiene regla parm
						platformBuilder.CursorClases[pred[1]?.ToString() + ".java"] = (ArrayList) pred[2];
				}
			}

			if ((string) pred[0] == @"ij_usercontrol_directory_i(")
			{
				// The user control folder is copied to the same name under the static path.
				string ctrlName = (string) pred[1];
				//La direccion origen es la direccion del webcontrol en el m?dulo, la direcci?n destino es la gx_ dentro de www
				platformBuilder.CopyFolder(ctrlName, platformBuilder.staticPath + "\\" + ctrlName, obd);
			}

			// Si es webapp pasar *.js de *Render.htm
			if (platformBuilder.isWebApp)
			{
				if (objType.Equals(@"trn") || objType.Equals(@"web"))
				{
					//Es el js del procedure Modulo.Web.ConsultaWebPageRender_bc.js no lo queremos enviar
					if (!name.EndsWith(@"_bc")){
						// Example: name "mod.page" queues "mod\page.js" for the static path.
						addPostBuildReference(references, new ObjectReference(name.Replace('.','\\') + ".js", platformBuilder.staticPath, ObjectReferenceType.Copy));
					}
				}
			}
		}

		protected override string buildTargetName(string name, string targetType)
		{
			return package + name.Trim() + ".class";
		}

		protected override string buildSourceName(string name)
		{
			return package + name.Trim() + ".java";
		}
		
		/// <summary>
		/// Non-web, non-trn objects whose main type is not HTTP get package + class letter + name
		/// without its first character + ".java"; all others get an empty stub name.
		/// </summary>
		protected override string buildStubName(string objType, string mainType, string name)
		{
			if (objType != "web" && objType != "trn" && mainType != "HTTP")
			{
				string letter = classLetter(objType, true, isWebGenerator);
				return package + letter + name.Substring(1) + ".java";
			}
			else
				return "";
		}

		public override bool needCurrentObjectReference()
		{
			return true;
		}
	}
}
