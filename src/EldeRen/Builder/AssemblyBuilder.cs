/*
 * Reads a key=value build info file and picks a C#, Java or Android platform builder by its
 * generator number. It then drives incremental builds of model objects: it compares source and
 * assembly timestamps through each object's references, gathers the sources and referenced
 * assemblies into a CalledObjectCollection, and hands that plan to the platform builder's Make.
 * Three tables are shared by every build made through one instance. mainReferencesChecked holds
 * build statuses per target, processedItems holds the references already built, and stateCache
 * holds loaded object descriptions. The constructor must finish before any build call.
 * Build(objName, targetType) and BuildAllJava wrap each build in the platform builder's StartBuild
 * and EndBuild.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Collections.Generic;

namespace EldeRen.Builder
{
	/// <summary>
	/// Owns one platform builder for its whole life. Its build methods recurse through Build,
	/// BuildWithStatus, IncludeReferences and postBuild, which all share the same per-instance
	/// tables.
	/// </summary>
	public class AssemblyBuilder
	{
		/// <summary>
		/// Once stateCache holds more than this many entries, the next cache miss evicts up to 20
		/// of the older entries before the new one is added.
		/// </summary>
		public const int STATE_CACHE_SIZE = 1000;
        /// <summary>
        /// Passed unchanged to whichever platform builder the constructor creates.
        /// </summary>
        private ListDictionary vars;
        /// <summary>
        /// Maps a target's FullName to a BuildStatus and lives across all builds of this instance.
        /// NeedBuild writes a provisional UpToDate here before recursing, and BuildWithStatus
        /// stores UpToDate after a successful build, so later checks of that target can stop early.
        /// </summary>
        private Hashtable mainReferencesChecked;
        /// <summary>
        /// Holds the names of references already handed to Build. Once a name is in here it is not
        /// built again by this instance, even from another root.
        /// </summary>
        private Hashtable processedItems;
        /// <summary>
        /// Root passed to buildInfoPath for every state file, so a blank STATEPATH key leaves it
        /// null.
        /// </summary>
        internal String statePath;
		private String compilePath;
		private String mmPath;
		/// <summary>
		/// Both numbers are set only by the GENERATORNUMBER and MODELNUMBER keys of the info file.
		/// If the file lacks the generator key, the number stays 0 and the constructor throws.
		/// </summary>
		internal Int16 modelNo;
		internal Int16 generatorNo;
        /// <summary>
        /// Assigned from the constructor argument but overwritten by a TRACELEVEL key, because
        /// loadBuildInfo runs after the assignment and before the monitor is created.
        /// </summary>
        private Int16     traceLevel;
		/// <summary>
		/// Stays Normal unless BUILDTYPE names another mode. Normal sends Build(objName) down the
		/// flat BuildOne path, and every other value uses the recursive Build.
		/// </summary>
		private BuildType assemblyBuildType;
		private String    appNameSpace;
		/// <summary>
		/// Maps a reference name to a StateCacheItem, which pairs a loaded ObjectBuildDescription
		/// with the time it was last used.
		/// </summary>
		private Hashtable stateCache;
        /// <summary>
        /// Shared with every Load call. BuildAllJava may fill it with the full name list through
        /// copy.
        /// </summary>
        internal ObjectNamesStore objectNames;
        internal AssemblyBuilderMonitor monitor;
        private PlatformBuilder platformBuilder;
		/// <summary>
		/// Consulted by BuildAllJava to skip objects and to find main names, and passed to every
		/// Load.
		/// </summary>
		internal MainInfoStore mainInfo;
         private String     destinationPath;
	     private String     staticPath;
	     private String     helpPath;
         private Boolean    distributedExecution;
	     private Boolean    isJakartaEE;
		 private Boolean    distributedExecutionWIN;
         private String     webStaticFiles;
		 private String     webStaticFilesTry;
		 private String     webStaticDirectories;
         private String    additionalClasses;
		 private String    additionalFiles;
		 /// <summary>
		 /// Collects info file keys that match no known case, keeping the key's original letter
		 /// case. It is passed only to the C# platform builder.
		 /// </summary>
		 private Dictionary<string, string> otherBuildInfo;
		 private bool isReorg;
		 public bool isNetDeveloperMenu;

		/// <summary>
		/// Reads the named info file directly.
		/// </summary>
		public AssemblyBuilder(ListDictionary vars, String infoFileName, Int16 traceLevel, bool isReorg)
		{
			CreateObject(vars, infoFileName, traceLevel, isReorg);
		}

		/// <summary>
		/// The generatorNo argument only names the info file. For example, 15 gives "bld15.info",
		/// and with isReorg it gives "bld15reorg.info". The generator number field itself still
		/// comes from the file's GENERATORNUMBER key.
		/// </summary>
		public AssemblyBuilder(ListDictionary vars, Int16 generatorNo, Int16 traceLevel, bool isReorg)
		{
			String infoFileName = "bld" + generatorNo.ToString() + ((isReorg)?"reorg.info":".info");
			CreateObject(vars, infoFileName, traceLevel, isReorg);
		}

        /// <summary>
        /// The order of steps matters. The info file must be read before the platform builder is
        /// chosen, because the generator number, paths and flags come from it. The monitor must
        /// exist before the builders, which receive it.
        /// </summary>
        public void CreateObject(ListDictionary vars, String infoFileName, Int16 traceLevel, bool isReorg)
        {
            this.vars           = vars;
            this.traceLevel     = traceLevel;
			assemblyBuildType   = BuildType.Normal;
			appNameSpace        = "";
			this.isReorg = isReorg;
            webStaticFiles	   = "";
			webStaticFilesTry  = "";
			webStaticDirectories = "";
			additionalClasses  = "";
			additionalFiles    = "";
			otherBuildInfo     = new Dictionary<string, string>();
			// A missing or unreadable file makes the StreamReader throw here, before any builder
			// exists.
			loadBuildInfo(infoFileName);
			mainReferencesChecked = new Hashtable();
			processedItems        = new Hashtable();

            // Uses the trace level after the info file may have replaced it.
            monitor = new AssemblyBuilderMonitor(this.traceLevel);
			stateCache = new Hashtable();
			// Generators 15, 18 and 41 go to C#, 11 and 12 to Java, and 28 to Android. Any other
			// number, including 0 from a file with no GENERATORNUMBER key, throws below.
			if (generatorNo == 15 || generatorNo == 18 || generatorNo == 41)
			{
				platformBuilder = new CSharpPlatformBuilder(generatorNo, vars, assemblyBuildType, infoFileName, staticPath, helpPath, webStaticFiles, webStaticDirectories, isReorg, otherBuildInfo, monitor);
			}
            else if (generatorNo == 11 || generatorNo == 12)
            {
                platformBuilder = new JavaPlatformBuilder(generatorNo, modelNo, destinationPath, staticPath, helpPath, distributedExecution, isJakartaEE, distributedExecutionWIN, webStaticFiles, webStaticFilesTry
                                                          , additionalClasses, additionalFiles, compilePath, isReorg, vars, monitor);
            }
			else if (generatorNo == 28)
			{
				platformBuilder = new AndroidPlatformBuilder(generatorNo, modelNo, destinationPath, staticPath, helpPath, distributedExecution, distributedExecutionWIN
										  , additionalClasses, additionalFiles, compilePath, isReorg, vars, monitor);
			}
            else
			{
				throw new Exception ("Invalid target platform specification");
			}
			
			// Both stores are created after the platform builder, from the model and generator
			// numbers read from the file.
			objectNames = new ObjectNamesStore(modelNo, generatorNo);
            mainInfo = new MainInfoStore(modelNo, mmPath, generatorNo);
			isNetDeveloperMenu = false;
        }

		public PlatformBuilder GetPlatformBuilder()
		{
			return platformBuilder;
		}
		
		/// <summary>
		/// Each line is split on '='. The key before the first '=' is matched without regard to
		/// case, and only the text between the first and second '=' is kept, so "STATEPATH=a=b"
		/// stores "a". A key that appears twice keeps its last value.
		/// </summary>
		private void loadBuildInfo(String infoName)
		{
			using (StreamReader readInfo = new StreamReader(infoName))
			{
				String      inputLine;

	            while ((inputLine = readInfo.ReadLine()) != null)
				{
					String[] part = inputLine.Split('=');

					switch (part[0].ToUpperInvariant())
					{
						case "GENERATORNUMBER":
							generatorNo = Convert.ToInt16(part[1]);
							break;
						case "MODELNUMBER":
							modelNo = Convert.ToInt16(part[1]);
							break;
	                    case "STATEPATH":
							statePath = part[1];
							break;
						case "COMPILEPATH":
							compilePath = part[1];
							break;
						case "TRACELEVEL":
							this.traceLevel = Convert.ToInt16(part[1]);
							break;
	                    case "MODELPATH":
							mmPath = part[1];
							break;
						case "BUILDTYPE":
							// BUILDTYPE is trimmed and lowercased. Any value other than these
							// three leaves the current mode, which starts as Normal.
							if (part[1].Trim().ToLower() == "prototype")
							{
								assemblyBuildType = BuildType.Prototype;
							}
							else if (part[1].Trim().ToLower() == "forcetree")
							{
								assemblyBuildType = BuildType.ForceTreeInclusion;
							}
							else if (part[1].Trim().ToLower() == "build")
							{
								assemblyBuildType = BuildType.Build;
							}
							break;
						case "APPNAMESPACE":
							appNameSpace = part[1];
							break;
						case "DESTPATH":
						    destinationPath = part[1];
							break;
						case "STATICPATH":
							staticPath = part[1];
							break;
						case "HELPPATH":
							helpPath = part[1];
							break;
						case "THREETIERWEB":
							// Only a trimmed, case-insensitive "YES" sets these flags. Any other
							// text sets them false.
							distributedExecution = part[1].ToUpper().Trim().Equals("YES");
							break;
						case "ISJAKARTAEE":
							isJakartaEE = part[1].ToUpper().Trim().Equals("YES");
							break;
						case "THREETIER":
							distributedExecutionWIN = part[1].ToUpper().Trim().Equals("YES");
							break;
						case "WEBSTATICFILES":
							webStaticFiles = part[1];
							break;
						case "WEBSTATICFILESTRY":
							webStaticFilesTry = part[1];
							break;
						case "WEBSTATICDIRECTORIES":
							webStaticDirectories = part[1];
							break;
						case "ADDITIONALCLASSES":
							additionalClasses = part[1];
							break;
						case "ADDITIONALFILES":
							additionalFiles = part[1];
							break;
						default:
							// Unknown keys with no '=' on their line are ignored rather than
							// stored.
							if (part.Length > 1) {
								otherBuildInfo[part[0]] = part[1];
							 }
							break;
					}
				}
				readInfo.Close();
			}
			return;
		}

		public Boolean isWebGenerator()
		{
			// Compares against the Generators enum values, not against the literal numbers used in
			// the constructor.
			return generatorNo == (int)Generators.JAVA || generatorNo == (int)Generators.CSHARP || generatorNo == (int)Generators.NETCORE;
		}

		public Boolean isWinGenerator()
		{
			// True for generators 11 and 18, which the constructor sends to the Java and C#
			// builders respectively.
			return generatorNo == 11 || generatorNo == 18;
		}

	    /// <summary>
	    /// Builds every non-blank name in the common list, plus the web list and/or the win list
	    /// when the generator is of that kind. Each name is built through Build(objName,
	    /// targetType) with its own StartBuild/EndBuild pair, and a failure does not stop the loop.
	    /// </summary>
	    public Boolean BuildAll(String targetType)
		{
			// Any failed Build clears allBuilt.
			Boolean allBuilt = true;
			// The field objectNames, passed to each Build call, is not reloaded.
			ObjectNamesStore localObjectNames = new ObjectNamesStore(modelNo, generatorNo);

			localObjectNames.loadAllGXPCommon();
		
			if (isWebGenerator())
			{
				localObjectNames.loadAllGXPWeb();
			}
			if (isWinGenerator())
			{
				localObjectNames.loadAllGXPWin();
			}
			foreach (String nameObj in localObjectNames.Names)
			{
				if (nameObj.Trim().Length != 0)
				{
					if (!Build(nameObj, targetType))
					{
						allBuilt = false;
					}
				}
				
			}
			
			return allBuilt;
		}
		
		/// <summary>
		/// Builds one combined "developermenu" target. Only when the SYNCHRONIZEALL environment
		/// variable is exactly "y" (case-sensitive) are all objects loaded into it first. Otherwise
		/// the target gets no Load call before it is built.
		/// </summary>
		public Boolean BuildAllJava(String targetType)
		{
			ObjectNamesStore localObjectNames = new ObjectNamesStore(modelNo, generatorNo);
		
			String synchEnv = System.Environment.GetEnvironmentVariable("SYNCHRONIZEALL");
			if ( synchEnv == "y" )
			{
				localObjectNames.loadAllGXPCommon();
				if (isWebGenerator())
				{
					localObjectNames.loadAllGXPWeb();
				}
				if (isWinGenerator())
				{
					localObjectNames.loadAllGXPWin();
				}
				// Overwrites the shared name store with the full list, so every later Load sees
				// all names.
				objectNames.copy(localObjectNames);
			}
			ObjectBuildDescription target = platformBuilder.GetNewObjectBuildDescription(ObjectReferenceType.InnerRef);
			target.TargetType = targetType;
			platformBuilder.StartBuild(target, mainInfo, isReorg);
			if (synchEnv == "y" )
			{
				String nameMain;
				foreach (String nameObj in localObjectNames.Names)
				{
					if (nameObj.Trim().Length != 0)
					{
						// Each object that is to be generated is loaded into the same target,
						// preceded by its main object when GetMainName returns one.
						if (! mainInfo.NotGenerateObject(nameObj))
						{
							nameMain = mainInfo.GetMainName(nameObj);
							if (nameMain != null)
							{
								target.Load(nameMain, platformBuilder.buildInfoPath(statePath, generatorNo, modelNo, nameMain), monitor, objectNames, mainInfo, assemblyBuildType, isWebGenerator(), isNetDeveloperMenu, staticPath);
							}
							target.Load(nameObj, platformBuilder.buildInfoPath(statePath, generatorNo, modelNo, nameObj), monitor, objectNames, mainInfo, assemblyBuildType, isWebGenerator(), isNetDeveloperMenu, staticPath);
						}
					}
				}
			}

			target.FullName="developermenu";
			// The developer menu is built unconditionally against the references gathered above,
			// as its own root.
			Boolean buildOK = BuildWithStatus(target, BuildStatus.Required, true, target);
			platformBuilder.EndBuild(target);
			return buildOK;
		}

		public Boolean EndBuildService()
		{
			return platformBuilder.EndBuildService();
		}
		
		/// <summary>
		/// Creates a fresh description for the object, loads its state file and builds it in the
		/// mode read from the info file. StartBuild and EndBuild wrap the build whether it succeeds
		/// or fails.
		/// </summary>
		public Boolean Build(String objName, String targetType)
		{
			ObjectBuildDescription target = platformBuilder.GetNewObjectBuildDescription(ObjectReferenceType.InnerRef);
			target.TargetType = targetType;
            platformBuilder.StartBuild(target, mainInfo, isReorg);
            target.Load(objName, platformBuilder.buildInfoPath(statePath, generatorNo, modelNo, objName), monitor, objectNames, mainInfo, assemblyBuildType, isWebGenerator(), isNetDeveloperMenu, staticPath);
			Boolean buildOK;
			if (assemblyBuildType == BuildType.Normal)
			{
				buildOK = BuildOne(target);
			}
			else
			{
				// The object is its own root, so with MSBuild its referenced assemblies are
				// gathered into its own References list.
				buildOK = Build(target, true, target);
			}
			platformBuilder.EndBuild(target);
			return buildOK;
		}
		
		/// <summary>
		/// Returns true at once when NeedBuild finds nothing newer. When the description is forced,
		/// the timestamp check is skipped and the build is treated as Required.
		/// </summary>
		private Boolean Build(ObjectBuildDescription target, Boolean compilationOK, ObjectBuildDescription rootObject)
		{
			BuildStatus needBuild = BuildStatus.Required;

			if (!target.Force)
			{
				needBuild = NeedBuild(target, target, new Hashtable(), ref compilationOK);
			}

			switch (needBuild)
			{
				case BuildStatus.UpToDate:
					return true;
				case BuildStatus.SourceUnavailable:
					// The monitor reports a missing source when it is a .java file or when the
					// generator is not Java (11 or 12). For Java generators, a missing non-.class
					// source is also written to the console, but only while compilationOK is still
					// true.
					if (target.SourceName.EndsWith(".java") || (generatorNo != 11 && generatorNo != 12))
					{
						monitor.Msg(0, target.SourceName + " is unavailable", 2, -2);
					}
					if (compilationOK)
					{
						if (generatorNo == 11 || generatorNo == 12)
						{
							if (!target.SourceName.EndsWith(".class"))
							{
								Console.WriteLine(target.SourceName + " is unavailable");
							}
						}
					}
					return false;
				default:
					return BuildWithStatus(target, needBuild, compilationOK, rootObject);
			}
		}
		
		/// <summary>
		/// Works in three steps. It resolves pre-build references, then calls Make when needBuild
		/// is Required, then builds post-build references. Referenced assemblies are built first,
		/// and source references are flattened into sourcesToInclude through IncludeReferences.
		/// </summary>
		private Boolean BuildWithStatus(ObjectBuildDescription target, BuildStatus needBuild, Boolean compilationOK, ObjectBuildDescription rootObj)
		{
			monitor.Msg(2, "Start building " + target.FullName, 0, 2);

			CalledObjectCollection sourcesToInclude = new CalledObjectCollection();
			Dictionary<string, ObjectReference> callTreeExternalReferences = new Dictionary<string, ObjectReference>();
			
			// The loop walks a copy of the list, because IncludeReferences may add to
			// rootObj.References, and rootObj can be this same target.
			foreach(ObjectReference objRef in target.References.ToArray() )
			{
				if (! objRef.IsPostBuild && (objRef.Type != ObjectReferenceType.ExternalAssembly))
				{ 
					String refName = objRef.Reference;

					monitor.Msg(2, "Solving " + target.FullName + " -> " + refName, -1, 1);
					ObjectBuildDescription reference = loadCached(objRef, platformBuilder.buildInfoPath(statePath, generatorNo, modelNo, refName), monitor, ref compilationOK);

					// In ForceTreeInclusion mode every reference is treated as source, so the
					// whole call tree is compiled into this target.
					Boolean isTarget = (assemblyBuildType == BuildType.ForceTreeInclusion) ? false : reference.IsTarget;
					objRef.isTarget = isTarget;						
					
					if (isTarget)
					{						
						// With MSBuild, a referenced assembly found below the root is also added
						// to the root's own references, unless it is the root's own assembly.
						if(GxBaseBuilder.CompileWithMSBuild && !ReferenceEquals(target, rootObj) &&  rootObj.AssemblyShortName != objRef.Reference )
						{
							 rootObj.References.Add(objRef);
						}
						monitor.Msg(3, target.FullName + " references to assembly " + reference.FullName,0 , 0);
						
						if (processedItems.Contains(refName))
						{
							monitor.Msg(3, "Already processed " + reference.FullName, 1, -1);
						}
						else
						{
							processedItems[refName] = true;
							// The non-short-circuit & still runs the nested build after an earlier
							// failure, so the remaining references keep being built while the
							// failure is kept.
							compilationOK = compilationOK & Build(reference, compilationOK, reference) ;
						}
						
						// A calling stub replaces the assembly entry, and its name without the
						// last three characters is used as the called name. For example,
						// "pkg_stub.cs" gives "pkg_stub".
						if (reference.CallingStubName.Trim().Length > 0)
						{
							sourcesToInclude[reference.FullName] = new CalledObject(reference.CallingStubName, reference.CallingStubName.Substring(0, reference.CallingStubName.Length - 3));
						}
						else
						{
							sourcesToInclude[reference.FullName] = new CalledObject("", reference.FullName);
						}

						sourcesToInclude.Support (reference);
					}
					else
					{
						monitor.Msg(3, target.FullName + " includes source " + reference.FullName, 0, 0);
						compilationOK = compilationOK & IncludeReferences(reference, sourcesToInclude, callTreeExternalReferences, compilationOK, rootObj);
					}
				}
			}
			// External assemblies collected from the whole included source tree are handed over
			// once, after all references are resolved.
			platformBuilder.ProcessExternalReferences(target, callTreeExternalReferences);		

			// Android targets add their own source only on request and skip Support for the
			// target. Other targets always call Support on themselves.
			if (target is EldeRen.Builder.AndroidObjectBuildDescription)
			{
				if(target.needCurrentObjectReference())
				{
					sourcesToInclude[target.FullName] = new CalledObject(target.SourceName, "");
				}
			}
			else
			{
				//WWSD instance should be included but should not be used to see if it's up to date or not
				if (!target.wwsdInstance)
				{
					sourcesToInclude[target.FullName] = new CalledObject(target.SourceName, "");
				}
				sourcesToInclude.Support(target);
			}
			// ReferenceRequired alone does not call Make. Make is also skipped when this instance
			// already recorded the target as UpToDate.
			if (needBuild == BuildStatus.Required)
			{
				if (!mainReferencesChecked.Contains(target.FullName) || ((BuildStatus)mainReferencesChecked[target.FullName]) != BuildStatus.UpToDate)
				{
					monitor.MsgBuildPlan(target, sourcesToInclude, platformBuilder);
					compilationOK = compilationOK & makeTarget(target, sourcesToInclude);
				}
			}
			
			// Post-build references run even after a failed Make, because & evaluates both sides.
			compilationOK = compilationOK & postBuild(target, compilationOK, rootObj);
			
			// Only a fully successful pass marks the target UpToDate, so NeedBuild and later
			// BuildWithStatus calls reuse that result.
			if (compilationOK)
			{
				mainReferencesChecked[target.FullName] = BuildStatus.UpToDate;
			}
			
			monitor.Msg(2, "End building " + target.FullName, -2, 0);
			return compilationOK;
		}

		public void BeforeBuild(Boolean anySDT)
		{
				platformBuilder.BeforeBuild(appNameSpace, isReorg, anySDT);
		}

		/// <summary>
		/// Builds only the IsPostBuild references, each once per instance. Unlike pre-build
		/// references, they keep the caller's root instead of becoming their own root.
		/// </summary>
		private Boolean postBuild(ObjectBuildDescription target, Boolean compilationOK, ObjectBuildDescription rootObj)
		{
			foreach(ObjectReference objRef in target.References)
			{
				if (objRef.IsPostBuild)
				{ 
					String refName = objRef.Reference;

					ObjectBuildDescription reference = loadCached(objRef, platformBuilder.buildInfoPath(statePath, generatorNo, modelNo, refName), monitor, ref compilationOK);
					monitor.Msg(3, "Reference to assembly " + reference.FullName, 0, 0);
						
					if (processedItems.Contains(refName))
					{
						monitor.Msg(3, "Already processed " + reference.FullName, 1, -1);
					}
					else
					{
						processedItems[refName] = true;
						compilationOK = compilationOK & Build(reference, compilationOK, rootObj);
					}
				}
			}
			return compilationOK;
		}

		/// <summary>
		/// Adds the item's source, then walks its references depth-first. Source references are
		/// added recursively, referenced assemblies are built and listed as assemblies, and
		/// external assemblies are collected for ProcessExternalReferences. Post-build references
		/// are not filtered out here.
		/// </summary>
		public Boolean IncludeReferences(ObjectBuildDescription item, CalledObjectCollection sourcesToInclude, Dictionary<string, ObjectReference> callTreeExternalReferences, Boolean compilationOK, ObjectBuildDescription rootObj)
		{
			// Returns true, not the incoming compilationOK, when the item is already in the
			// collection. This also ends cycles between source objects.
			if (sourcesToInclude.Contains(item.FullName))
			{
				monitor.Msg(3, "Reference " + item.FullName + " already included", 0, 0);
				return true;
			}

			monitor.Msg(3, "Start including references for " + item.FullName, 0, 1);
			// The item is registered before its references are walked, so a reference back to it
			// stops at the check above.
			sourcesToInclude[item.FullName] = new CalledObject(item.SourceName, item.FullName);	
			sourcesToInclude.Support(item);	
	
			if (item.References.Count == 0)
			{
				monitor.Msg(3, item.FullName + " has no references", 0, 0);
			}

			foreach(ObjectReference objRef in item.References.ToArray())
			{
				// Later external references with the same name replace earlier ones in the
				// dictionary.
				if (objRef.Type == ObjectReferenceType.ExternalAssembly)
				{
					callTreeExternalReferences[objRef.Reference] = objRef;
				}
				else
				{
					String refName = objRef.Reference;
					ObjectBuildDescription reference = loadCached(objRef, platformBuilder.buildInfoPath(statePath, generatorNo, modelNo, refName), monitor, ref compilationOK);

					if (reference.IsTarget)
					{
						// Same hoisting rule as in BuildWithStatus, but here the reference is also
						// marked isTarget before it is added to the root.
						if (GxBaseBuilder.CompileWithMSBuild && !ReferenceEquals(rootObj,item) && rootObj.AssemblyShortName != objRef.Reference)
						{
							objRef.isTarget = true;
							rootObj.References.Add(objRef);
						}
						monitor.Msg(2, "Reference " + item.FullName + " -> " + reference.FullName, 0, 0);

						if (processedItems.Contains(refName))
						{
							monitor.Msg(3, "Already processed " + reference.FullName, 1, -1);
						}
						else
						{
							processedItems[refName] = true;
							compilationOK = compilationOK & Build(reference, compilationOK, reference);
						}

						if (reference.CallingStubName.Trim().Length > 0)
						{
							sourcesToInclude[reference.FullName] = new CalledObject(reference.CallingStubName, reference.CallingStubName.Substring(0, reference.CallingStubName.Length - 3));
						}
						else
						{
							sourcesToInclude[reference.FullName] = new CalledObject("", reference.FullName);
						}

						sourcesToInclude.Support(reference);
					}
					else
					{
						monitor.Msg(2, "Include " + item.FullName + " -> " + reference.FullName, 0, 0);
						compilationOK = compilationOK & IncludeReferences(reference, sourcesToInclude, callTreeExternalReferences, compilationOK, rootObj);
					}
				}
			}
			monitor.Msg(3, "End including references for " + item.FullName, -1, 0);
			
			return compilationOK;
		}

		
		/// <summary>
		/// Works out whether item forces a rebuild of target's assembly. Source references are
		/// compared against target's assembly and share one memo table per top-level call.
		/// Referenced assemblies are checked against their own assembly with a fresh table. Results
		/// are memoized so each object is evaluated once.
		/// </summary>
		public BuildStatus NeedBuild(ObjectBuildDescription item, ObjectBuildDescription target, Hashtable sourceReferencesChecked, ref Boolean compilationOK)
		{
			// A missing assembly yields DateTime.MinValue, so any existing source is newer and
			// needs a build.
			DateTime targetTime = getFileTimeStamp(target.AssemblyName);

			if (sourceReferencesChecked.Contains(item.FullName))
			{
				return (BuildStatus) sourceReferencesChecked[item.FullName];
			}
			else
			{
				// Before recursing, a provisional UpToDate is written to the memo. A cycle back to
				// this item then returns that seed instead of recursing without end.
				if (item.IsTarget && mainReferencesChecked.Contains(item.FullName))
				{
					return (BuildStatus) mainReferencesChecked[item.FullName];
				}
				else 
				{
					if (item.IsTarget)
					{
						mainReferencesChecked[item.FullName] = BuildStatus.UpToDate;
					}
					else
					{
						sourceReferencesChecked[item.FullName] = BuildStatus.UpToDate;
					}
				}
			}
			monitor.Msg(2, "Checking build status for " + item.FullName + " (" + item.SourceName + " <-> " + target.AssemblyName + ")", 0, 1);
   
			BuildStatus needBuild = BuildStatus.UpToDate;
			DateTime    sourceTime = getFileTimeStamp(item.SourceName);

			// A source that is missing but marked CopyIfExists counts as UpToDate. Any other
			// missing source is SourceUnavailable.
			if (sourceTime == DateTime.MinValue)
			{
				if (item.ReferenceType == ObjectReferenceType.CopyIfExists)
				{
					needBuild = BuildStatus.UpToDate;
				}
				else
				{
					monitor.Msg(3, "Source not found: " + item.SourceName, 0, 0);
					needBuild = BuildStatus.SourceUnavailable;
				}
			}
			else
			{
				if (sourceTime > targetTime)
				{
					monitor.Msg(3, "Source older than target (" + sourceTime.ToString() + " > " + targetTime.ToString() + " )", 0, 0);
					needBuild = BuildStatus.Required;
				}
			}
			
			// References are walked when the source is not newer. This includes a missing source,
			// whose MinValue is never later than the target time. A non-UpToDate reference status
			// can therefore replace SourceUnavailable.
			if (sourceTime <= targetTime || (needBuild == BuildStatus.SourceUnavailable && item.wwsdInstance))
			{
				if (item.References.Count > 0)
				{
					monitor.Msg(3, "Checking " + item.References.Count.ToString() + " references for " + item.FullName, 0, 1);
				}
				foreach (ObjectReference objRef in item.References)
				{
					String  refName = objRef.Reference;
					ObjectBuildDescription reference = loadCached(objRef, platformBuilder.buildInfoPath(statePath, generatorNo, modelNo, refName), monitor, ref compilationOK);

					// A stale referenced assembly only marks ReferenceRequired, and the loop goes
					// on checking the others.
					if (reference.IsTarget)
					{
						if (NeedBuild(reference, reference, new Hashtable(), ref compilationOK) != BuildStatus.UpToDate)
						{
							needBuild = BuildStatus.ReferenceRequired;                          
						}
					}
					else
					{
						// Example: the item's source is at 10:00 and the assembly at 11:00, and a
						// source reference was saved at 12:00. That reference returns Required,
						// which is copied here and ends the loop.
						BuildStatus referenceStatus = NeedBuild(reference, target, sourceReferencesChecked, ref compilationOK);
						
						if (referenceStatus != BuildStatus.UpToDate)
						{
							needBuild = referenceStatus;
							if (needBuild == BuildStatus.Required)
							{
								break;
							}
						}
					}
				}

				if (item.References.Count > 0)
				{
					monitor.Msg(3, "End checking references for " + item.FullName, -1, 0);
				}
			}

			// A missing source on a WWSD instance never blocks the build.
			if (needBuild == BuildStatus.SourceUnavailable && item.wwsdInstance)
			{
				needBuild = BuildStatus.UpToDate;						
			}

			if (needBuild == BuildStatus.UpToDate)
			{
				monitor.Msg(2, item.FullName + " up to date", -1, 0);
			}
			else
			{
				if (needBuild == BuildStatus.ReferenceRequired)
				{
					monitor.Msg(2, item.FullName + " reference needs build", -1, 0);
				}
				else
				{
					monitor.Msg(2, item.FullName + " needs build", -1, 0);
				}
			}
			
			// SourceUnavailable is kept only in the per-call table, and a target's provisional
			// seed is dropped. A later check of the same target can then try again instead of
			// reading a cached result.
			if (item.IsTarget && needBuild != BuildStatus.SourceUnavailable)
			{
				mainReferencesChecked[item.FullName] = needBuild;
			}
			else
			{
				if (item.IsTarget) mainReferencesChecked.Remove(item.FullName);
				sourceReferencesChecked[item.FullName] = needBuild;
			}

			return needBuild;
		}
		
		/// <summary>
		/// Runs a one-level build for Normal mode. Direct references are listed by assembly name,
		/// and only a "_bc" companion of the target contributes source. References that have a
		/// business component are built recursively, but their results are not added to the
		/// returned value.
		/// </summary>
		private Boolean BuildOne(ObjectBuildDescription target)
		{
			Boolean compilationOK  = true;
			
			// A fresh memo table is used for each BuildOne call, including the nested ones.
			BuildStatus needBuild = NeedBuildOne(target, target, new Hashtable(), ref compilationOK);
			
			if (needBuild == BuildStatus.UpToDate)
			{
				return true;
			}
			
			monitor.Msg(2, "Start building " + target.FullName, 0, 1);

			CalledObjectCollection sourcesToInclude = new CalledObjectCollection();
			sourcesToInclude[target.FullName] = new CalledObject(target.SourceName, "");
			sourcesToInclude.Support(target);

			foreach(ObjectReference objRef in target.References)
			{
				if (!objRef.IsPostBuild)
				{ 
					String refName = objRef.Reference;
					ObjectBuildDescription reference = loadCached(objRef, platformBuilder.buildInfoPath(statePath, generatorNo, modelNo, refName), monitor, ref compilationOK);

					// A target reference is listed with no source, only the assembly to call,
					// taken from the stub name or the full name.
					if (reference.IsTarget)
					{
						String assemblyName;
						if (reference.CallingStubName.Trim().Length > 0)
						{
							assemblyName = reference.CallingStubName.Substring(0, reference.CallingStubName.Length - 3);
						}
						else
						{
							assemblyName = reference.FullName;
						}
						sourcesToInclude[reference.FullName] = new CalledObject("", assemblyName);
						monitor.Msg(3, "Calling assembly for " + assemblyName, 0, 0);
					}
					else
					{
						String sourceName;
						// Only a reference named after the target plus "_bc" brings in its source.
						// For target "Cust", that is "Cust_bc". Other source references are listed
						// by name with no source file.
						if (reference.FullName == target.FullName + "_bc")
						{
							sourceName = reference.SourceName;
							monitor.Msg(3, "Reference to source " + reference.FullName, 0, 0);
						}
						else
						{
							sourceName = "";
						}

						sourcesToInclude[reference.FullName] = new CalledObject(sourceName, reference.FullName);
						monitor.Msg(3, "Calling assembly for " + reference.FullName, 0, 0);
					}
					sourcesToInclude.Support(reference);
					
					// The nested BuildOne result is dropped, so a failure there does not change
					// compilationOK.
					if (reference.HasBusinessComponent)
					{
						BuildOne(reference);
					}
				}
			}
			
			// The target's own entry is assigned again after the loop.
			sourcesToInclude[target.FullName] = new CalledObject(target.SourceName, "");
			sourcesToInclude.Support(target);

			// ReferenceRequired alone does not call Make here either.
			if (needBuild == BuildStatus.Required)
			{
				monitor.MsgBuildPlan(target, sourcesToInclude, platformBuilder);
				compilationOK = compilationOK & makeTarget(target, sourcesToInclude);
			}
			
			monitor.Msg(2, "End building " + target.FullName, -1, 0);
			return compilationOK;
		}
		
		/// <summary>
		/// Unlike NeedBuild, this does not recurse. It compares the item's source and each direct
		/// reference's source against the target's assembly. A newer item source gives Required,
		/// and a newer reference source gives ReferenceRequired. Missing files count as MinValue
		/// and are never newer.
		/// </summary>
		public BuildStatus NeedBuildOne(ObjectBuildDescription item, ObjectBuildDescription target, Hashtable sourceReferencesChecked, ref Boolean compilationOK)
		{
			if (sourceReferencesChecked.Contains(item.FullName))
			{
				return (BuildStatus) sourceReferencesChecked[item.FullName];
			}

			monitor.Msg(2, "Checking build status for " + item.FullName + " (" + item.SourceName + " <-> " + target.AssemblyName + ")", 0, 1);
   
			BuildStatus needBuild = BuildStatus.UpToDate;

			if (getFileTimeStamp(item.SourceName) > getFileTimeStamp(target.AssemblyName))
			{
				needBuild = BuildStatus.Required;
			}
			else
			{
				if (item.References.Count > 0)
				{
					monitor.Msg(3, "Checking " + item.References.Count.ToString() + " references for " + item.FullName, 0, 1);
				}
                
				foreach(ObjectReference objRef in item.References)
				{
					String  refName = objRef.Reference;
					ObjectBuildDescription reference = loadCached(objRef, platformBuilder.buildInfoPath(statePath, generatorNo, modelNo, refName), monitor, ref compilationOK);
						
					if (getFileTimeStamp(reference.SourceName) > getFileTimeStamp(target.AssemblyName))
					{
						needBuild = BuildStatus.ReferenceRequired;
					}
				}
				
				if (item.References.Count > 0)
				{
					monitor.Msg(3, "End checking references for " + item.FullName, -1, 0);
				}
			}
			
			if (needBuild == BuildStatus.UpToDate)
			{
				monitor.Msg(2, item.FullName + " up to date", -1, 0);
			}
			else
			{
				if (needBuild == BuildStatus.ReferenceRequired)
				{
					monitor.Msg(2, item.FullName + " reference needs build", -1, 0);
				}
				else
				{
					monitor.Msg(2, item.FullName + " needs build", -1, 0);
				}
			}
			
			// Targets are recorded in the shared table and others only in the per-call table.
			// Nothing here reads the shared table back.
			if (item.IsTarget)
			{
				mainReferencesChecked[item.FullName] = needBuild;
			}
			else
			{
				sourceReferencesChecked[item.FullName] = needBuild;
			}

			return needBuild;
		}
		
		/// <summary>
		/// Returns DateTime.MinValue for a missing file, so it compares older than any existing
		/// file.
		/// </summary>
		private DateTime getFileTimeStamp(String name)
		{
			if (File.Exists(name))
			{
				return File.GetLastWriteTime(name);
			}
			else
			{
				return DateTime.MinValue;
			}
		}
		
		/// <summary>
		/// The ArrayList Contains check is a linear scan, so adding n names costs O(n²)
		/// comparisons.
		/// </summary>
		private void addReferenceUnique(ArrayList al, String s)
		{
			if (!al.Contains(s))
			{
				al.Add(s);
			}
		}

        public AssemblyBuilderMonitor Monitor
        {
			get 
            {
				return monitor;
			}
		}		
        
		/// <summary>
		/// Returns the state description for a reference and loads it through the platform builder
		/// on a cache miss. Entries are keyed by the reference name, and each hit refreshes
		/// LastHit.
		/// </summary>
		internal ObjectBuildDescription loadCached (ObjectReference objRef, String path, AssemblyBuilderMonitor monitor, ref Boolean compilationOK) 
		{
			String objectName = objRef.Reference;
			if (stateCache.Contains(objectName))
			{
				monitor.Msg(3, "Using cached copy for " + objectName + " state info", 0, 0);
				((StateCacheItem) stateCache[objectName]).LastHit = DateTime.Now;
				return ((StateCacheItem) stateCache[objectName]).State;
			}

			// Eviction runs before the insert, only once the count exceeds STATE_CACHE_SIZE, and
			// removes at most 20 entries per miss.
			if (stateCache.Count > STATE_CACHE_SIZE)
			{
				DateTime  maxLastHit = DateTime.MinValue;
				DateTime  minLastHit = DateTime.MaxValue;
				
				foreach (StateCacheItem stateItem in stateCache.Values)
				{
					if (stateItem.LastHit < minLastHit)
					{
						minLastHit = stateItem.LastHit;
					}
					else
					{
						if (stateItem.LastHit > maxLastHit)
						{
							maxLastHit = stateItem.LastHit;
						}
					}
				}
				
				// Example: if the oldest hit is 10:00:00 and the newest is 10:00:40, the midpoint
				// is 10:00:20, and entries last hit before it are removed, in Hashtable
				// enumeration order.
				DateTime middleLastHit = minLastHit + TimeSpan.FromSeconds((maxLastHit - minLastHit).TotalSeconds/2);
				ArrayList toRemove = new ArrayList();
				
				Int32 pos = 0;
				foreach (StateCacheItem stateItem in stateCache.Values)
				{
					if (stateItem.LastHit < middleLastHit)
					{
						toRemove.Add(stateItem.State.FullName);
						pos = pos + 1;
					}
					if (pos == 20)
					{
						break;
					}
				}

				// Removal happens after enumeration, because changing a Hashtable while
				// enumerating its Values throws.
				foreach (String removeItem in toRemove)
				{
					stateCache.Remove(removeItem);
				}
			}

			// A new description is built with the reference's type and arguments, and a forced
			// reference makes the loaded item forced too.
			ObjectBuildDescription item = platformBuilder.GetNewObjectBuildDescription(objRef.Type, objRef.Arguments);
			if(objRef.Force)
			{
				item.Force=true;
			}
			
           	// A failed Load clears the caller's compilationOK flag.
           	// The item is still cached and returned, so later lookups of that name reuse the
           	// partly loaded state without reporting the failure again.
           	if (!item.Load(objectName, path, monitor, objectNames, mainInfo, assemblyBuildType, isWebGenerator(), isNetDeveloperMenu, staticPath))
			{
				compilationOK = false;
			}

			// The entry is stamped with the current time, so a fresh load counts as recently used.
			stateCache[objectName] = new StateCacheItem(DateTime.Now, item);
			return item;
		}

		/// <summary>
		/// Passes the namespace from APPNAMESPACE to the platform builder's Make.
		/// </summary>
		private Boolean makeTarget(ObjectBuildDescription target, CalledObjectCollection sourcesToInclude)
		{
			return platformBuilder.Make(target, sourcesToInclude, appNameSpace);
		}
		
		/// <summary>
		/// Builds a target whose description is deserialized from XML and completed with platform
		/// info. Unlike Build(objName, targetType), no StartBuild or EndBuild call wraps it.
		/// </summary>
		public Boolean BuildFromXML(String fileName)
		{
			using (XmlTextReader reader = new XmlTextReader(fileName))
			{
				// With no resolver, external resources named in the XML are not fetched.
				reader.XmlResolver = null;
				XmlSerializer xmlDeserializer = new XmlSerializer(typeof (ObjectBuildDescription));

				ObjectBuildDescription target = (ObjectBuildDescription) xmlDeserializer.Deserialize (reader); 
				target.LoadPlatformInfo(platformBuilder, ObjectReferenceType.InnerRef);
				reader.Close ();
				// The target is its own root, as in Build(objName, targetType).
				return Build(target, true, target);
			}
		}

	}
}
