/*
 * Java platform builder that holds generator, path and distribution settings, creates build
 * descriptions and hands Make to them. Leaf and inner references get compiled descriptions; every
 * other type gets a copy-only description whose argument is the target path. StartBuild prepares
 * the root description: unless SYNCHRONIZEALL is "y" it forces the target and adds pending compile
 * markers found in the last main call tree. It then adds additional classes as leaves, and for web
 * or distributed builds queues static files, configuration files, module Images.txt files and the
 * resource, help and metadata folders for copying.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using Path = System.IO.Path;

namespace EldeRen.Builder {
	public class JavaPlatformBuilder :PlatformBuilder
	{
		/// <summary>
		/// Constant definitions
		/// </summary>
		protected const string PACKAGE = @"PATHPACK";
		protected const string CLIENT_CFG = @"client.cfg";
		protected const string SOAP_HANDLER = @"gx_handler_chain.xml";
		protected const string SOAPHANDLERJAKARTA = @"wsGenJakarta\gx_handler_chain.xml";
		protected const string SERVER_CFG = "server.cfg";
		protected const string MAIN_CALLTREE_FILE = "LastCallTree.info";
		protected const string GXAPPLICATION_CLASSES = "GXApplicationClasses.txt";

		/// <summary>
		/// Class attributes
		/// </summary>
		public short generatorNo;
		public short modelNo;
		public bool isWebApp;
		public string destinationPath;
		public string staticPath;
		public string compilePath;
		public string helpPath;
		public bool distributedExecution;
		public bool isJakartaEE;
		public bool distributedExecutionWIN;
		public string webStaticFiles, webStaticFilesTry;
		public string additionalClasses, additionalFiles;
		public string package;
		public AssemblyBuilderMonitor monitor;
		public string strSynchronize;
		private string[] callTreeElements;
		/// <summary>
		/// Keyed by source file name, each value is a dependency list filled by
		/// JavaObjectBuildDescription.stateLineLoad and read when deciding whether a source is
		/// stale.
		/// </summary>
		public Hashtable CursorClases = new Hashtable();
		/// <summary>
		/// Becomes false only when SYNCHRONIZEALL is "y"; passed to most configuration and resource
		/// copy references.
		/// </summary>
		public bool forceCopy = true;

		public JavaPlatformBuilder( short generatorNo, short modelNo, string destinationPath, string staticPath, string helpPath, bool distributedExecution, bool isJakartaEE, bool distributedExecutionWIN, 
			string webStaticFiles, string webStaticFilesTry, string additionalClasses, string additionalFiles, string compilePath, bool isReorg, 
			ListDictionary vars, AssemblyBuilderMonitor monitor):base(vars)
		{
			this.generatorNo = generatorNo;
			this.modelNo = modelNo;
			// A reorganization build is never treated as a web app, even with the Java generator.
			this.isWebApp = (generatorNo == (int)Generators.JAVA) && !isReorg;
			this.destinationPath = destinationPath;
			this.staticPath = staticPath;
			this.helpPath = helpPath;
			this.distributedExecution = distributedExecution;
			this.isJakartaEE = isJakartaEE;
			this.distributedExecutionWIN = distributedExecutionWIN;
			this.webStaticFiles = webStaticFiles;
			this.webStaticFilesTry = webStaticFilesTry;
			this.additionalClasses = additionalClasses;
			this.additionalFiles = additionalFiles;
			this.compilePath = compilePath;
			this.monitor = monitor;
			// The PATHPACK setting, empty by default, prefixes the class, source and configuration
			// paths.
			this.package = getenv(PACKAGE, "");
		}

		public override bool Make(ObjectBuildDescription target, CalledObjectCollection sourcesToInclude, string appNameSpace)
		{
			// The target must derive from JavaObjectBuildDescriptionBase, or the cast throws.
			return ((JavaObjectBuildDescriptionBase)target).Make(sourcesToInclude);
		}

		public override ObjectBuildDescription GetNewObjectBuildDescription(ObjectReferenceType type, object arguments)
		{
			switch (type)
			{
				case ObjectReferenceType.Leaf:
				case ObjectReferenceType.InnerRef:
					return new JavaObjectBuildDescription(this, type);
				default:
					// arguments must be the target path string; anything else makes the cast
					// throw.
					return new JavaCopyObjectBuildDescription(this, type, (string)arguments);
			}
		}

		public override void StartBuild(ObjectBuildDescription obd, MainInfoStore mainInfo, bool isReorg)
		{
			base.StartBuild(obd, mainInfo, isReorg);
			strSynchronize = Environment.GetEnvironmentVariable("SYNCHRONIZEALL");
			if (strSynchronize == "y")
				forceCopy = false;
			else
			{
				// Only a non-synchronizing build forces the target and picks up pending compile
				// markers.
				obd.Force = true;
				addObjectToCompile(obd, mainInfo, isReorg);
			}
			
			string[] sources;

			// Empty entries, and an empty additionalClasses, add no reference.
			sources = additionalClasses.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < sources.Length; i++)
				obd.addReference(new ObjectReference(sources[i], ObjectReferenceType.Leaf));

			if (isWebApp || distributedExecution)
			{
				sources = webStaticFiles.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);
				// Static files are queued only when a static path is set; otherwise a warning is
				// printed.
				if (staticPath.Length == 0)
					Console.WriteLine("WARNING: You must set the 'Static content directory seen from client' property");
				else
					for (int i = 0; i < sources.Length; i++)
						obd.addPostBuildReference(new ObjectReference(sources[i], staticPath, ObjectReferenceType.Copy));

				// Empty entries are kept here but dropped by File.Exists, so only existing
				// optional files are queued.
				sources = webStaticFilesTry.Split(new char[] {';'});
				if (staticPath.Length != 0)
					for (int i = 0; i < sources.Length; i++)
						if (File.Exists(sources[i]))
							obd.addPostBuildReference(new ObjectReference(sources[i], staticPath, ObjectReferenceType.Copy));

				if (destinationPath.Length == 0)
					Console.WriteLine("WARNING: You must set the 'Servlet directory' property");
				else 
				{
					if (isWebApp)
					{
						// cfgs
						obd.addPostBuildReference(new ObjectReference(package + CLIENT_CFG, destinationPath, ObjectReferenceType.Copy), forceCopy);
						if (isJakartaEE)
						{
							// With Jakarta EE the handler chain is copied at once, overwriting,
							// instead of being queued.
							File.Copy(SOAPHANDLERJAKARTA, Path.Combine(destinationPath, SOAP_HANDLER), true);
						}
						else
						{
							obd.addPostBuildReference(new ObjectReference(SOAP_HANDLER, destinationPath, ObjectReferenceType.Copy), forceCopy);
						}

						if (File.Exists(package + GXAPPLICATION_CLASSES)) {
							obd.addPostBuildReference(new ObjectReference(package + GXAPPLICATION_CLASSES, destinationPath, ObjectReferenceType.Copy), forceCopy);
						}

						// Top-level .services and .rewrite files go under destinationPath plus the
						// package.
						foreach (string file in Directory.GetFiles(".", "*.services", SearchOption.TopDirectoryOnly))
						{
							obd.addPostBuildReference(new ObjectReference(file, destinationPath + package, ObjectReferenceType.Copy), forceCopy);
						}
						foreach (string file in Directory.GetFiles(".", "*.rewrite", SearchOption.TopDirectoryOnly))
						{
							obd.addPostBuildReference(new ObjectReference(file, destinationPath + package, ObjectReferenceType.Copy), forceCopy);
						}
					}
					else
					{
						// Distributed builds that are not web apps get server.cfg and the class
						// file of each additional class.
						obd.addPostBuildReference(new ObjectReference(package + SERVER_CFG, destinationPath, ObjectReferenceType.Copy), forceCopy);
						sources = additionalClasses.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);
						for (int i = 0; i < sources.Length; i++)
							obd.addPostBuildReference(new ObjectReference(package + sources[i] + ".class", destinationPath, ObjectReferenceType.Copy));
					}
					//copiar los jars/properties/classes que vos quieras cambiando la config.- additionalFiles
					sources = additionalFiles.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 0; i < sources.Length; i++)
						obd.addPostBuildReference(new ObjectReference(sources[i], destinationPath, ObjectReferenceType.Copy));
				}

				// Folder holding the package's own images list, where module lists are gathered.
				FileInfo fileInfo = new FileInfo(Path.Combine(Path.Combine(".", package), IMAGES_TXT));
				String imagesTxtFolder = fileInfo.DirectoryName;

				//Copiar los images.txt de los modulos al folder generado
				foreach (string file in Directory.GetFiles(".", "*Images.txt", SearchOption.AllDirectories))
				{
					FileInfo txtFileInfo = new FileInfo(file);
					// Each *Images.txt found anywhere below the current folder, whose name does
					// not start with "Images" and that is not already in that folder, is copied
					// there; a failed copy is printed and skipped.
					if (!txtFileInfo.Name.StartsWith("Images") && !txtFileInfo.DirectoryName.Equals(imagesTxtFolder, StringComparison.InvariantCultureIgnoreCase))
					{
						try
						{
							File.Copy(file, Path.Combine(imagesTxtFolder, txtFileInfo.Name), true);
						}
						catch (Exception e)
						{ 
							Console.WriteLine(e.Message);
						}
					}
				}

				foreach (string file in Directory.GetFiles(Path.Combine(".", package), "*Images.txt"))
				{
					obd.addPostBuildReference(new ObjectReference(file, destinationPath, ObjectReferenceType.Copy));
					// The file name without IMAGES_TXT gives the module whose "Resources" folder
					// is copied to the static path.
					string module = new FileInfo(file).Name.Replace(IMAGES_TXT, "");
					CopyFolder(
						module + "Resources",
						staticPath+  "\\" + module + "Resources",
						obd, forceCopy);
				}
				try
				{
					// Errors while copying Help are ignored, as are errors copying gxmetadata
					// below.
					if(Directory.Exists("Help"))
						CopyFolder("Help", staticPath + "\\" + helpPath, obd);
				}
				catch
				{
				}

				//Copiar gxmetadata a la carpeta web
				try
				{
					if(Directory.Exists("gxmetadata"))
					{
						// The web root is the servlet directory with "WEB-INF\classes\" removed.
						string web = destinationPath.Replace("WEB-INF\\classes\\", "");
						CopyFolder("gxmetadata", web + "\\gxmetadata", obd, "*.*", web, true);
					}
				}
				catch
				{
				}
			}
		}	

		/// <summary>
		/// Reads the call tree, then turns each compilePath file named
		/// compile&lt;generator&gt;_&lt;model&gt;_*.gxc back into an object name:
		/// "compile11_3_mod.proc.gxc" gives "mod.proc". Names in the call tree are added as forced
		/// inner references.
		/// </summary>
		public void addObjectToCompile(ObjectBuildDescription obd, MainInfoStore mainInfo, bool isReorg)
		{
			getMainCallTree(isReorg);
			string compileFile;
			string sCompile = compilePath + @"compile" + generatorNo.ToString() + "_" + modelNo.ToString() + "_";
			foreach (string file in Directory.GetFiles(compilePath, "*.gxc"))
			{
				if (file.Contains(sCompile))
				{
					compileFile = file.Remove(file.LastIndexOf(".gxc")).Replace(sCompile, "");
					if (isInMainCallTree(compileFile, mainInfo))
						obd.addReference(new ObjectReference(compileFile, null, ObjectReferenceType.InnerRef, true));
				}
			}
		}

		private void getMainCallTree(bool isReorg)
		{
			// Without LastCallTree.info, or in a reorganization, the tree is empty and no marker
			// is added.
			if (File.Exists(MAIN_CALLTREE_FILE) && !isReorg)
			{
				callTreeElements = File.ReadAllLines(MAIN_CALLTREE_FILE);
			}
			else
			{
				callTreeElements = new string[] { };
			}
		}

		//Metodo para saber si el .gxc debe se copileado
		private bool isInMainCallTree(string compileFile, MainInfoStore mainInfo)
		{
			string mainName;

			// A marker matches when an element's main name, with backslashes turned to dots,
			// equals it, when it starts with the lower-cased element, or, for "sdsvc" markers,
			// when it contains the element once "sdsvc_" is removed.
			foreach (string callTreeElement in callTreeElements)
			{
				mainName = mainInfo.GetMainName(callTreeElement.Replace('.', '\\').ToLower());
				if (mainName != null)
				{
					//para las business components que no tienen un solo nivel
					if (mainName.Replace('\\', '.').Equals(compileFile))
						return true;
				}
				//el nivel que indica callTree.info
				if (compileFile.StartsWith(callTreeElement.ToLower()))
					return true;
				//para las data view que tienen un segundo nivel
				if (compileFile.StartsWith("sdsvc") || compileFile.Contains(".sdsvc_"))
				{
					if (compileFile.Replace("sdsvc_", "").Contains(callTreeElement.ToLower()))
						return true;
				}
			}

			return false;
		}

		public void CopyFolder(string Src, string Dst, ObjectBuildDescription obd)
		{
			CopyFolder(Src, Dst, obd, false);
		}

		public void CopyFolder(string Src, string Dst, ObjectBuildDescription obd, bool copyOnlyChanged)
		{
			// Both shorter overloads copy all files relative to the static path; the two-argument
			// form copies unchanged files too.
			CopyFolder(Src, Dst, obd, "*.*", staticPath, copyOnlyChanged);
		}

		public override void EndBuild(ObjectBuildDescription obd)
		{
			base.EndBuild(obd);
		}

		internal override string buildInfoPath(string statePath, short generatorNo, short modelNo, string name)
		{
			// Example: generator 11, model 3, name "mod\proc" gives statePath +
			// "state11_3_mod.proc.ari".
			return statePath+"state" + generatorNo.ToString() + "_" + modelNo.ToString() + "_" +  name.Replace('\\', '.') + ".ari";
		}

	}
}
