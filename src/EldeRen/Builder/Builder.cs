/*
 * Turns per-object state files into build descriptions that a platform builder uses to compile and
 * copy each generated program. ObjectBuildDescription.Load parses a state file into predicates and
 * handles each one. It collects deduplicated ObjectReference entries, feature flags, the object
 * type, the GUID and whether the object is a main target. ObjectNamesStore supplies the name
 * behind a class letter and numeric id for the called-tree entries, and MainInfoStore says which
 * of them are main programs. PlatformBuilder and the protected hooks on the description are mostly
 * no-op defaults, so subclasses decide the target names, extra per-line handling and the actual
 * build. CalledObjectCollection gathers the sources of a build plan and ORs together the feature
 * flags of the descriptions fed to it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
 using System.Reflection;
 using System.Collections.Specialized;
 using EldeRen.SpecFileReader;
 using System.Text;
using System.Security.Cryptography;
using System.Linq;

namespace EldeRen.Builder
{
	#region Description of information for each program you generate
	//there is a description for each program generated (and maintained in another structure)
	//This currently stores a minimal subset of the information right now
	[System.Xml.Serialization.XmlInclude(typeof(CSharpObjectBuildDescription))]
	public class ObjectBuildDescription
	{
		/// <summary>
		/// These are static but not readonly. LoadCommon sets targetType to TARGET_LIBRARY, and
		/// IsProcMainCommandLine compares against TARGET_EXE.
		/// </summary>
		public static string TARGET_LIBRARY = "library";
		public static string TARGET_EXE = "exe";
		// Current generator SDK_TYPE is C#_NET = '' and Java = 'Java'.
		public static string SDK_TYPE_WEB = string.Empty;


		/// <summary>
		/// Object name. Load sets it from its argument and may overwrite it from an
		/// ij_object_dependency predicate. FullName, SourceName, AssemblyName and AssemblyShortName
		/// all derive from it.
		/// </summary>
		protected string name;

		/// <summary>
		/// Set only by an ij_main_object predicate during Load.
		/// </summary>
		protected bool isTarget;
		protected bool isWebProc;
		/// <summary>
		/// When true, Load adds no self-reference from ij_object_dependency and skips called_tree_i
		/// predicates entirely.
		/// </summary>
		protected bool force;
		protected bool isPostBuild;

		protected string callingStubName;
		/// <summary>
		/// Holds ObjectReference items. addReference keeps out a second item equal by
		/// ObjectReference.Equals.
		/// </summary>
		protected ArrayList references;
		/// <summary>
		/// Maps an MSBuild import target to its conditionToExistence flag. The first flag given for
		/// a target is kept.
		/// </summary>
		protected Dictionary<string, bool> msbuildImports;
		protected string targetType;
		protected string targetPlatform;
		public bool isWebGenerator;

		/// <summary>
		/// Set when a has_silent_trn_i predicate is read; exposed as HasBusinessComponent.
		/// </summary>
		protected bool hasBC;

		private string objGuid;

		/// <summary>
		/// Set by the bare predicate "wwsdinstance." and checked when an ij_object_dependency line
		/// is handled. It only has effect if it appears earlier in the state file than that line.
		/// </summary>
		public bool wwsdInstance;

		public ObjectBuildDescription()
		{
			references = new ArrayList();
			msbuildImports = new Dictionary<string, bool>();
			callingStubName = "";

			isPostBuild = false;
			hasBC = false;

		}


		/// <summary>
		/// A null or empty ObjType gives false, not an exception.
		/// </summary>
		public bool IsDataProvider()
		{
			return !String.IsNullOrEmpty(ObjType) && ObjType == "mnproc";
		}

		public bool IsProcMainCommandLine()
		{
			return !String.IsNullOrEmpty(ObjType) && ObjType == "proc" && TargetType == TARGET_EXE;
		}

		public ObjectReferenceType ReferenceType { get; set; }

		public bool IsRedundancyProc { get; set; }

		public string ObjType { get; set; }

		/// <summary>
		/// An unset GUID reads as Guid.Empty's text, "00000000-0000-0000-0000-000000000000", never
		/// null.
		/// </summary>
		public string ObjGuid
		{
			get
			{
				if (String.IsNullOrEmpty(objGuid))
					return Guid.Empty.ToString();
				return objGuid;
			}
			set { objGuid = value; }
		}

		public virtual void LoadPlatformInfo(PlatformBuilder platformBuilder, ObjectReferenceType refType)
		{
		}

		/// <summary>
		/// Convenience overload with no monitor, no extra arguments and checkGenerate false.
		/// </summary>
		public bool Load(string objName, string path, ObjectNamesStore objNames, MainInfoStore mainInfo, BuildType assemblyBuildType, bool isWebGenerator, string staticPath)
		{
			return this.Load(objName, path, null, objNames, mainInfo, assemblyBuildType, isWebGenerator, false, staticPath);
		}

		public virtual void LoadCommon(string objName)
		{
			this.name = objName;
			targetType = TARGET_LIBRARY;
		}

		/// <summary>
		/// Fills this description from the state file at path. It returns true for a missing or
		/// empty file. It returns false if handling any predicate threw, but it still processes the
		/// remaining lines and calls endStateLoad.
		/// </summary>
		public virtual bool Load(string objName, string path, AssemblyBuilderMonitor monitor, ObjectNamesStore objNames, MainInfoStore mains, BuildType assemblyBuildType, bool isWebGenerator, bool checkGenerate, string staticPath)
		{
			this.name = objName;
			bool sts = true;
			// Filled by current_obj_i. An ij_object_dependency line is applied only when its sixth
			// element equals this id, so current_obj_i has to come first in the file.
			string myStateId = "";
			string mainType = "";
			this.isWebGenerator = isWebGenerator;
			bool isBusinessComponent = false;

			StateFileParser sfp = new StateFileParser();
			ArrayList state = sfp.Parse(path);


			// A missing or empty state file is treated as an object with no dependencies. Only the
			// optional self-reference is added, and endStateLoad is not called in this case.
			if (state == null || state.Count == 0)
			{   //if not found, simply add to docs
				if (monitor != null) monitor.Msg(3, "State loader: Loading " + path + "...not found", 1, -1);
				this.name = objName;
				if (needCurrentObjectReference())
					addReference(this.References, new ObjectReference(this.name, ObjectReferenceType.InnerRef));
				return true;
			}
			else
			{
				if (monitor != null)
				{
					monitor.stateLoadCount++;
					monitor.Msg(3, "State loader: Loading " + path + "...found", 1, -1);
				}
			}

			foreach (object line in state)
			{
				// Each parsed entry is either a bare string flag ending in "." or an ArrayList
				// whose first element is the predicate name including "(".
				ArrayList predAsArray = line as ArrayList;
				try
				{
					if (predAsArray == null)
					{
						string simplePred = line as String;
						// Bare flags only switch features on. Nothing here sets them back to
						// false.
						if (simplePred == "is_redundancy_proc_i.") IsRedundancyProc = true;
						else if (simplePred == "use_office_i.") OfficeSupport = true;
						else if (simplePred == "use_mail_i.") MailSupport = true;
						else if (simplePred == "is_pdf_i.") PDFSupport = true;
						else if (simplePred == "use_file_i.") FileSupport = true;
                        else if (simplePred == "is_searchable_i.") SearchableSupport = true;
                        else if (simplePred == "wwsdinstance.") wwsdInstance = true;
					}
					else
					{
						if ((String)predAsArray[0] == "ij_object_dependency(")
						{
							if (myStateId == (string)predAsArray[5])
							{
								// Element 1 replaces the name given by the caller. Element 4 is
								// the list of dependent objects.
								name = (string)predAsArray[1];

								if (!Force && (needCurrentObjectReference() && !wwsdInstance))
									addReference(this.References, new ObjectReference(this.name, ObjectReferenceType.InnerRef));

								ArrayList objs = (ArrayList)predAsArray[4];
								for (int j = 1; j < objs.Count; j++) // Don't bring the first on the following list it's for batch
									addReference(this.References, new ObjectReference((string)objs[j], ObjectReferenceType.InnerRef));
							}
						}
						else if ((String)predAsArray[0] == "current_obj_i(")
						{
							// Element 2 is the object type used by IsDataProvider and passed to
							// the hooks. Element 3 is the state id matched above.
							this.ObjType = (string)predAsArray[2];
							myStateId = (string)predAsArray[3];
						}
						else if ((String)predAsArray[0] == "current_guid(")
						{
							this.objGuid = (string)predAsArray[1];
						}

						else if ((String)predAsArray[0] == "is_webproc_i(")
						{
							isWebProc = true;
						}
						else if ((String)predAsArray[0] == "ij_main_object(")
						{
							this.isTarget = true;
							// Element 5 is passed to endStateLoad as the main type. The last
							// ij_main_object seen wins.
							mainType = (string)predAsArray[5];

							if (predAsArray.Count > 6 && (string)predAsArray[6] == "pwa")
							{
								// For a pwa main, backslashes become dots. For example,
								// "sales\orders" yields "sales.orders.manifest.json" and
								// "sales.orders.service-worker.js", plus the two generic files.
								// All four are Copy references with staticPath as arguments.
								string pwaName = this.name.Replace("\\", ".");

								this.addPostBuildReference(this.references, new ObjectReference(pwaName + ".manifest.json", staticPath, ObjectReferenceType.Copy));
								this.addPostBuildReference(this.references, new ObjectReference("manifest.json", staticPath, ObjectReferenceType.Copy));

								this.addPostBuildReference(this.references, new ObjectReference(pwaName + ".service-worker.js", staticPath, ObjectReferenceType.Copy));
								this.addPostBuildReference(this.references, new ObjectReference("service-worker.js", staticPath, ObjectReferenceType.Copy));
							}
						}

						//conventions > 10.0
						else if (!Force && (String)predAsArray[0] == "called_tree_i(")
						{
							{
								string shortName;
								// Element 3 is the class and element 4 the id. An empty letter
								// (class "14", "mnproc" or an unlisted one) hits continue. That
								// moves straight to the next entry, so stateLineLoad is not called
								// for that predicate.
								string objClassLetter = classLetter((String)predAsArray[3], false, isWebGenerator);
								if (objClassLetter.Length == 0)
									continue;

								// This reuses the objName parameter, so later error messages for
								// the file show the last name found here. An empty result means
								// the object is unknown and no reference is added.
								objName = objNames.FindName(objClassLetter, (String)predAsArray[4], monitor, checkGenerate);

								if (objName.Length > 0)
								{
									// Main programs other than web and trn get the main class
									// letter. For class "1" with name "invoice" and an empty
									// prefix from ParseName, the result is "ainvoice". With a
									// non-empty prefix, the letter goes between the prefix and the
									// rest.
									if (mains.IsMainObjectByClassId(((String)predAsArray[3]), (String)predAsArray[4]))
									{
										string mainClsName = mains.convertClsNumToClsName((String)predAsArray[3]);
										if (mainClsName != "web" && mainClsName != "trn")
										{
											string cpPrefix;
											string cpObjectPrefix;
											Utils.ParseName(objName, out cpPrefix, out cpObjectPrefix);
											if (cpPrefix.Length > 0)
												shortName = cpPrefix + classLetter((String)predAsArray[3], true, isWebGenerator) + cpObjectPrefix;
											else
												shortName = classLetter((String)predAsArray[3], true, isWebGenerator) + objName;
										}
										else
											shortName = objName;
									}
									else
										shortName = objName;

									// Only class "1000" counts here by default, giving for example
									// "customer_bc" with IsBC set.
									isBusinessComponent = isBusinessComponentReference((String)predAsArray[3]);
									if (isBusinessComponent)
									{
										shortName += "_bc";
									}

									addReference(this.References, new ObjectReference(shortName, ObjectReferenceType.InnerRef) { IsBC = isBusinessComponent });
								}
							}
						}
						//conventions < 10.0
						else if ((string)predAsArray[0] == "upd_red_proc_i(")
						{
							// The redundancy procedure name is lowercased; other reference names
							// here keep their case.
							addReference(References, new ObjectReference(((string)predAsArray[1]).ToLower(), ObjectReferenceType.InnerRef));
						}
						else if ((string)predAsArray[0] == "has_silent_trn_i(")
						{
							hasBC = true;
							addReference(References, new ObjectReference(((string)predAsArray[1]), ObjectReferenceType.InnerRef));
						}
						else if ((string)predAsArray[0] == "module_info_i(" && predAsArray[2].Equals("AssemblyName"))
						{
							// Only module_info_i entries whose second element is "AssemblyName"
							// matter. Their fourth element becomes an external assembly reference.
							addReference(this.References, new ObjectReference((string)predAsArray[3], ObjectReferenceType.ExternalAssembly));
						}
					}
				}
				catch (Exception e)
				{
					// Rebuilds a readable form of the failing predicate. For ["foo(", "a", "b",
					// "c"] it gives "foo(a, b, c)": the head, the middle items each followed by ",
					// ", then the last item and ")".
					string lineStr;
					if (line != null)
					{
						lineStr = (String)((ArrayList)line)[0];
						for (int i = 1; i < (((ArrayList)line).Count) - 1; i++)
						{
							lineStr += (String)((ArrayList)line)[i] + ", ";
						}
						lineStr += (String)((ArrayList)line)[((ArrayList)line).Count - 1] + ")";
					}
					else
					{
						lineStr = line as String;
					}
					if (monitor != null)
					{
						monitor.Msg(1, "Error processing '" + objName + "' state file [parsing '" + lineStr + "']", 0, 0);
						monitor.Msg(1, "Exception: " + e.Message, 0, 0);
					}
					Console.WriteLine("Could not process " + objName + " successfully [parsing '" + lineStr + "'].\n" + e.Message);
					// A failure marks the whole load as failed but does not stop the loop.
					sts = false;
				}
				// Subclasses see every list predicate after the base handling, including ones that
				// threw, but never bare string flags.
				if (predAsArray != null)
				{
					stateLineLoad(predAsArray, this.ObjType, this);
				}
			}

			// Receives the last state id and main type read, so subclasses can finish with the
			// full picture.
			endStateLoad(path, this.ObjType, myStateId, objNames, mains, mainType, assemblyBuildType);

			return sts;
		}

		protected virtual void endStateLoad(string path, string objType, string id, ObjectNamesStore objNames, MainInfoStore mains, string mainType, BuildType assemblyBuildType)
		{
		}

		/// <summary>
		/// Applied by the TargetType setter; the base keeps the value unchanged.
		/// </summary>
		protected virtual string NormalizeTargetType(string targetType)
		{
			return targetType;
		}

		protected virtual void stateLineLoad(ArrayList pred, string objType, ObjectBuildDescription obd)
		{
		}

		/// <summary>
		/// Uses ArrayList.Contains, which calls ObjectReference.Equals. So an entry with the same
		/// text and type is dropped even if its post-build or force flags differ.
		/// </summary>
		protected void addReference(ArrayList references, ObjectReference reference)
		{
			if (!references.Contains(reference))
				references.Add(reference);
		}

		public void addReference(ObjectReference reference)
		{
			if (!this.references.Contains(reference))
				this.references.Add(reference);
		}

		/// <summary>
		/// A second call for the same target is ignored, including a different
		/// conditionToExistence.
		/// </summary>
		public void AddMSBuildImport(string target, bool conditionToExistence = false)
		{
			if (!msbuildImports.ContainsKey(target))
			{
				msbuildImports.Add(target, conditionToExistence);
			}
		}

		/// <summary>
		/// The incoming reference is marked post-build before the duplicate check, so the caller's
		/// object is changed even when it is not added.
		/// </summary>
		protected void addPostBuildReference(ArrayList references, ObjectReference reference)
		{
			reference.IsPostBuild = true;
			addReference(references, reference);
		}

		public void addPostBuildReference(ObjectReference reference)
		{
			addPostBuildReference(reference, false);
		}

		/// <summary>
		/// Sets both flags on the given object, then adds it to this description's own list.
		/// </summary>
		public void addPostBuildReference(ObjectReference reference, bool force)
		{
			reference.IsPostBuild = true;
			reference.Force = force;
			addReference(reference);
		}

		protected virtual bool isBusinessComponentReference(string objClass)
		{
			return objClass.Equals("1000");
		}

		/// <summary>
		/// Maps a class, given either as a number or a name, to a one-letter prefix. For example,
		/// "1" gives "a" as a main and "p" otherwise. Class "0" as a main gives "n", or "t" for the
		/// web generator. Non-main lookups have no entry for "mnproc" or "svcgrp", so those return
		/// "".
		/// </summary>
		protected virtual string classLetter(String objClass, bool isMain, bool isWebGenerator)
		{
			if (isMain)
			{
				switch (objClass)
				{
					case "0":
					case "trn":
						if (!isWebGenerator)
							return "n";
						else
							return "t";
					case "1":  //data provider
					case "proc":  // Like mnproc
						return "a";
					case "2":
					case "rpt":
						return "o";
					case "13":
					case "web":
						return "h";
					case "4":
					case "scr":
						return "u";
					case "14":
						return "";
					case "33":
					case "mnproc":
						return "";
                        case "42":
                            case "svcgrp":
						return "Q";
				}
			}
			else
			{
				switch (objClass)
				{
					case "0":
					case "1000":
					case "trn":
						return "t";
					case "1":
					case "proc":
						return "p";
					case "2":
					case "rpt":
						return "r";
					case "13":
					case "web":
						return "h";
					case "4":
					case "scr":
						return "w";
					case "14":
						return "";
					case "33":
						return "c";
                        case "42":
						return "q";
				}
			}

			return "";
		}

		public string FullName
		{
			get { return name; }
			set { name = value; }
		}

		public bool IsTarget
		{
			get { return isTarget; }
			set { isTarget = value; }
		}

		public bool Force
		{
			get { return force; }
			set { force = value; }
		}

		[System.Xml.Serialization.XmlArrayItem(Type = typeof(ObjectReference))]
		public ArrayList References
		{
			get { return references; }
		}

		[System.Xml.Serialization.XmlIgnore]
		public Dictionary<string, bool> MSBuildImports
		{
			get { return msbuildImports; }
		}

		[System.Xml.Serialization.XmlElement]
		public string SourceName
		{
			get { return buildSourceName(this.name); }
		}

		/// <summary>
		/// With the base builder, a name of " inv " gives "assembly(inv)"; subclasses override the
		/// format.
		/// </summary>
		public string AssemblyName
		{
			get { return buildTargetName(this.name, this.targetType); }	
		}

		public string AssemblyShortName
		{
			get { return buildTargetRelativeName(this.name); }
		}

		public string TargetPlatform
		{
			get { return targetPlatform; }
		}

		public string CallingStubName
		{
			get { return callingStubName; }
		}

		public bool HasBusinessComponent
		{
			get { return hasBC; }
		}

		/// <summary>
		/// Every value set passes through NormalizeTargetType.
		/// </summary>
		public string TargetType
		{
			get { return targetType; }
			set { targetType = NormalizeTargetType(value); }
		}

        public bool OfficeSupport
        {
            get; set;
        }

        public bool MailSupport
        {
            get; set;
        }

        public bool PDFSupport
        {
            get; set;
        }

        public bool FileSupport
        {
            get; set;
        }

        public bool SearchableSupport
        {
            get; set;
        }

        /// <summary>
        /// The base forms only wrap the trimmed name; subclasses supply real file names.
        /// </summary>
        protected virtual string buildTargetName(string name, string targetType)
		{
			return "assembly(" + name.Trim() + ")";
		}
		protected virtual string buildTargetRelativeName(string name)
		{
			return name.Trim();
		}

		protected virtual string buildSourceName(string name)
		{
			return "source(" + name.Trim() + ")";
		}

		protected virtual string buildStubName(string objType, string mainType, string name)
		{
			return "stub(" + name.Trim() + ")";
		}

		/// <summary>
		/// The base never adds a reference to the object itself; subclasses can turn this on.
		/// </summary>
		public virtual bool needCurrentObjectReference()
		{
			return false;
		}
	}
	#endregion

	#region Classes used to collect from state
	/// <summary>
	/// Returns null when the file is absent; otherwise the whole file is read and parsed by
	/// SReader.
	/// </summary>
	public class StateFileParser
	{
		public ArrayList Parse(String fileToLoad)
		{
			if (!File.Exists(fileToLoad))
				return null;		

			SReader parser = new SReader();
			parser.Read(fileToLoad);
			return parser.Parse();
		}


	}

	/// <summary>
	/// Prints progress to the console when a message's level is at or below the configured
	/// threshold, and keeps counters for states loaded and objects built.
	/// </summary>
	public class AssemblyBuilderMonitor
	{
		public int stateLoadCount;
		public int objsBuilt;

		public int indentLevel;

		public int consoleIndentLevel;

		int messageLevelToShow;

		public AssemblyBuilderMonitor(int messageLevelToShow)
		{
			stateLoadCount = 0;
			objsBuilt = 0;
			indentLevel = 0;
			this.messageLevelToShow = messageLevelToShow;
		}

		/// <summary>
		/// Indentation is counted in steps of two spaces. indentBefore applies before printing and
		/// indentAfter after. Both are skipped for a suppressed message; for example, level 3 with
		/// threshold 1 prints nothing and leaves the indentation unchanged.
		/// </summary>
		public void Msg(int level, string s, int indentBefore, int indentAfter)
		{
			if (messageLevelToShow >= level)
			{
				indentLevel += indentBefore;
				string indentStr = new string(' ', indentLevel * 2);
				Console.WriteLine(indentStr + s);
				indentLevel += indentAfter;
			}
		}

		/// <summary>
		/// Copy-only descriptions are neither printed nor counted. Other targets are always
		/// counted, but the plan is printed only for the C# platform builder.
		/// </summary>
		public void MsgBuildPlan(ObjectBuildDescription target, CalledObjectCollection sourcesToInclude, PlatformBuilder platformBuilder)
		{
			if (!((target is CSharpCopyObjectBuildDescription) || (target is JavaCopyObjectBuildDescription)))
			{
				string objName = target.FullName;
				if (platformBuilder is CSharpPlatformBuilder)
				{
					// The header adds 4, "Sources:" adds 2, and the footer's -6 returns to the
					// starting indentation.
					Msg(1, "** Build plan for " + objName + " =======================", 0, 4);
					Msg(1, "Sources: ", 0, 2);
					foreach (CalledObject cobj in sourcesToInclude)
					{
						if (!String.IsNullOrEmpty(cobj.SourceName))
						{
							Msg(1, cobj.SourceName, 0, 0);
						}
					}
					Msg(1, "** End build plan for " + objName + " ===================", -6, 0);
				}
				objsBuilt++;
			}
		}
	}
	#endregion

	#region State cache
	/// <summary>
	/// Pairs a loaded description with the time it was last used.
	/// </summary>
	public class StateCacheItem
	{
		public DateTime LastHit;
		public ObjectBuildDescription State;

		public StateCacheItem(DateTime lastHit, ObjectBuildDescription state)
		{
			LastHit = lastHit;
			State = state;
		}
	}
	#endregion

	/// <summary>
	/// Base for platform-specific builders. The virtual build steps do nothing by default, and Make
	/// reports failure. Shared helpers cover running processes, variable lookup and folder copying.
	/// </summary>
	public class PlatformBuilder
	{
		public const string LAST_TIME_COPY = "LastTimeCopy";
		public const string IMAGES_TXT = "Images.txt";

		/// <summary>
		/// Values here take precedence over process environment variables in getenv.
		/// </summary>
		private ListDictionary vars;

		public PlatformBuilder(ListDictionary vars)
		{
			this.vars = vars;
		}

		public virtual void BeforeBuild(string appNamespace, bool isReorg, bool anySDT)
		{

		}

		public virtual ObjectBuildDescription GetNewObjectBuildDescription(ObjectReferenceType type)
		{
			return GetNewObjectBuildDescription(type, null);
		}

		public virtual ObjectBuildDescription GetNewObjectBuildDescription(ObjectReferenceType type, object arguments)
		{
			return new ObjectBuildDescription();
		}

		public virtual bool Make(ObjectBuildDescription target, CalledObjectCollection sourcesToInclude, String appNameSpace)
		{
			return false;
		}
		public virtual void StartBuild(ObjectBuildDescription obd, MainInfoStore mainInfo, bool isReorg)
		{

		}
		public virtual void EndBuild(ObjectBuildDescription obd)
		{

		}
		public virtual bool EndBuildService()
		{
			return true;
		}

		/// <summary>
		/// Runs the program synchronously and captures standard output only. Output is read to the
		/// end before WaitForExit, so the child cannot block on a full output pipe. The exit code
		/// is returned.
		/// </summary>
		public int exec(String file, String args, String wd, out string output)
		{
			using (System.Diagnostics.Process p = new System.Diagnostics.Process())
			{
				p.StartInfo.FileName = file;
				p.StartInfo.Arguments = args;
				p.StartInfo.WorkingDirectory = wd;
				p.StartInfo.CreateNoWindow = true;
				p.StartInfo.UseShellExecute = false;
				p.StartInfo.RedirectStandardOutput = true;
				p.Start();
				output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return p.ExitCode;
			}
		}

		/// <summary>
		/// Returns null when the name is in neither the map nor the environment.
		/// </summary>
		public string getenv(string name)
		{
			if (vars.Contains(name))
			{
				return (string) vars[name];
			}
			else
			{
				return Environment.GetEnvironmentVariable(name);
			}
		}

		/// <summary>
		/// Only null falls back to def; an empty value is returned as is.
		/// </summary>
		public string getenv(string name, string def)
		{
			string val = getenv(name);
			if (val == null)
				return def;
			else
				return val;
		}

		/// <summary>
		/// A missing source file appends nothing.
		/// </summary>
		public void appendFileToStream(StreamWriter sw, String file)
		{
			if (File.Exists(file))
			{
				StreamReader sr = new StreamReader(file);
				String line;
				while ((line = sr.ReadLine()) != null)
				{
					sw.WriteLine(line);
				}
				sr.Close();
			}
		}

		public void CopyFolder(string Src, string Dst, ObjectBuildDescription obd, String filter, string staticPath)
		{
			CopyFolder(Src, Dst, obd, filter, staticPath, false);
		}

		/// <summary>
		/// Copies nothing itself. Each matching file under Src is registered on obd as a post-build
		/// Copy reference with staticPath as its arguments.
		/// </summary>
		public void CopyFolder(string Src, string Dst, ObjectBuildDescription obd, String filter, string staticPath, Boolean copyOnlyChanged)
		{
			if (Directory.Exists(Src))
			{
				// A trailing separator is ensured so that subfolder names can be appended
				// directly.
				if (Dst[Dst.Length - 1] != System.IO.Path.DirectorySeparatorChar)
				{
					Dst += System.IO.Path.DirectorySeparatorChar;
				}
				if (!Directory.Exists(Dst))
				{
					Directory.CreateDirectory(Dst);
				}
				DateTime lastTimeCopy = System.DateTime.MinValue;
				// In changed-only mode, a marker file in Src records the previous run. Its
				// timestamp is read and then set to now. On the first run the marker is created
				// and lastTimeCopy stays at MinValue, so every file counts as changed.
				if (copyOnlyChanged)
				{
					if (File.Exists(Src + "\\" + LAST_TIME_COPY))
					{
						lastTimeCopy = File.GetLastWriteTime(Src + "\\" + LAST_TIME_COPY);
						File.SetLastWriteTime(Src + "\\" + LAST_TIME_COPY, System.DateTime.Now);
					}
					else
					{
						File.Create(Src + "\\" + LAST_TIME_COPY).Close();
					}
				}
				String[] Files;
				// The filter applies only at this level. Subfolders are recursed with "*.*"
				// through the overload that registers all their files.
				Files = Directory.GetFileSystemEntries(Src, filter);
				foreach (string Element in Files)
				{
					// Sub directories
					if (Directory.Exists(Element))
						CopyFolder(Element, Dst + System.IO.Path.GetFileName(Element), obd, "*.*", staticPath);
					// Files in directory
					else
					{
						if (!copyOnlyChanged) obd.addPostBuildReference(new ObjectReference(Element, staticPath, ObjectReferenceType.Copy));
						// Copy logic (only local):
						else if (System.IO.Path.GetFileName(Element) == LAST_TIME_COPY) continue;
						else if (File.GetLastWriteTime(Element) > lastTimeCopy || File.GetCreationTime(Element) > lastTimeCopy)
						{
							obd.addPostBuildReference(new ObjectReference(Element, staticPath, ObjectReferenceType.Copy));
						}
					}
				}
			}
		}

		/// <summary>
		/// For statePath "st/", generator 15, model 1 and name "inv" this gives
		/// "st/state15_1_inv.ari".
		/// </summary>
		internal virtual string buildInfoPath(string statePath, short generatorNo, short modelNo, string name)
		{
			return statePath + "state" + generatorNo + "_" + modelNo + "_" + name + ".ari";
		}

		internal virtual void ProcessExternalReferences(ObjectBuildDescription target, Dictionary<string, ObjectReference> callTreeExternalReferences)
		{
		}

		internal virtual bool ExcludeReference(ObjectBuildDescription rootObj, ObjectReference objRef)
		{
			return false;
		}
	}
	#region Names store

	/// <summary>
	/// Summary description for ObjectNamesStore
	/// This class stores a pre-baked object id-to-name conversion (from object definition and GXPX file)
	/// </summary>
	public class ObjectNamesStore
	{
		/// <summary>
		/// Keyed by typeAndId, for example "p0007", with the lowercased object name as value.
		/// </summary>
		private Hashtable objNames;
		/// <summary>
		/// Concatenated uppercase class letters already loaded. Letters differing only in case
		/// share one entry.
		/// </summary>
		private String loadedTypes;
		private short modelNumber;
		private short generatorNumber;
		public ObjectNamesStore(short modelNo, short generatorNo)
		{
			objNames = new Hashtable();
			modelNumber = modelNo;
			generatorNumber = generatorNo;
			loadedTypes = "";
		}

		/// <summary>
		/// Loads the class's names on first use. checkGenerate only affects that first load; later
		/// calls reuse the result. Returns "" when no name is recorded.
		/// </summary>
		public string FindName(string objClass, string id, AssemblyBuilderMonitor monitor, bool checkGenerate)
		{
			loadGXP(objClass, checkGenerate);
			string s = (string)(this.objNames[typeAndId(objClass, id)]);
			if (s != null && s.Length > 0)
			{
				return s;
			}
			else
			{
				string logMsg = "Object [" + objClass + "," + id + "] was not generated or GX?PRO??.??? does not exist";
				if (monitor != null) monitor.Msg(3, logMsg, 0, 0);
				return "";
			}
		}

		public ICollection Names
		{
			get
			{
				return objNames.Values;
			}
		}

		/// <summary>
		/// Each class is loaded with the generate check on, and failures are swallowed so one bad
		/// file does not stop the others.
		/// </summary>
		public void loadAllGXPCommon()
		{
			try { loadGXP("r"); } catch (Exception) { } //Rpt
			try { loadGXP("o"); } catch (Exception) { } //Rpt
			try { loadGXP("t"); } catch (Exception) { } //Trn API
			try { loadGXP("n"); } catch (Exception) { } //Trn
			try { loadGXP("p"); } catch (Exception) { } //Proc
			try { loadGXP("a"); } catch (Exception) { } //DataProvider
		}

		public void loadAllGXPWeb()
		{
			try { loadGXP("h"); } catch (Exception) { }
		}

		public void loadAllGXPWin()
		{
			try { loadGXP("u"); } catch (Exception) { }
			try { loadGXP("w"); } catch (Exception) { }
		}

		private void loadGXP(string objClass)
		{
			loadGXP(objClass, true);
		}

		private void loadGXP(string objClass, bool checkGenerate)
		{
			if (loadedTypes.IndexOf(objClass.ToUpperInvariant()) != -1)
				return;

			// The file name is built from the class letter, generator number and model padded to
			// three digits. For class "p", generator 15 and model 1 it is "GXpPRO15.001", read
			// from the current directory.
			if (File.Exists("GX" + objClass + "PRO" + generatorNumber + "." + modelNumber.ToString().PadLeft(3, '0')))
			{
				using (StreamReader sr = new StreamReader("GX" + objClass + "PRO" + generatorNumber + "." + modelNumber.ToString().PadLeft(3, '0'), Encoding.ASCII))
				{
					int i = 1;
					String line;
					int recordSize = 660;
					char[] buffer = new char[recordSize];
					// The file is read as 660-character records, and a trailing partial record is
					// ignored. The counter i is the object id and advances for every record,
					// including skipped ones.
					while (sr.Read(buffer, 0, recordSize) == recordSize)
					{
						if (buffer[0] != '\0')
						{
							line = new String(buffer);
							// Trimmed object deleted
							if (!line.TrimEnd().EndsWith("*"))
							{
								// Ignore Special Purpose Objects
								if (!checkGenerate || line.Substring(388, 1) == " ")
								{
									objNames[typeAndId(objClass, i.ToString())] = line.Substring(3, 128).Trim().ToLower();
								}
							}
						}
						i++;
					}
				}
			}
			// The class is marked loaded even when its file is absent, so it is not looked for
			// again.
			loadedTypes += objClass.ToUpperInvariant();
		}

		/// <summary>
		/// For example, ("p", "7") gives "p0007". Ids longer than four characters are left
		/// unpadded.
		/// </summary>
		private String typeAndId(string type, string id)
		{
			return type + id.PadLeft(4, '0');
		}

		/// <summary>
		/// Takes over the loaded classes and a shallow clone of the name table, but keeps this
		/// store's own model and generator numbers.
		/// </summary>
		public void copy(ObjectNamesStore ons)
		{
			this.loadedTypes = ons.loadedTypes;
			this.objNames = (Hashtable)ons.objNames.Clone();
		}
	}
	#endregion

	#region Main Program info store
	/// <summary>
	/// Reads main-program and property entries from MM&lt;model&gt;.ari under mmPath. A missing
	/// file leaves all three tables empty.
	/// </summary>
	public class MainInfoStore
	{
		Hashtable mains;  // object prefix based (id)
		Hashtable mainNames; // object name based
		Hashtable generateObject; //SDT

		public MainInfoStore(short modelNo, string mmPath, short generatorNo)
		{
			mains = new Hashtable();
			mainNames = new Hashtable();
			generateObject = new Hashtable();

			string fname = mmPath + "MM" + modelNo + ".ari";
			if (!File.Exists(fname))
				return;

			StringCollection sc = new StringCollection();
			StreamReader sr = new StreamReader(fname, Encoding.Default);
			string line;
			while ((line = sr.ReadLine()) != null)
			{
				// Only pgm_main_i and pgm_prop_i lines are handed to the parser.
				if (line.Trim().StartsWith("pgm_main_i") || line.Trim().StartsWith("pgm_prop_i"))
					sc.Add(line);
			}
			sr.Close();


			SReader parser = new SReader();
			parser.LoadStringCollection(sc);
			foreach (ArrayList pred in parser.Parse())
			{
                // Only for the selected generator:
                if ((String)pred[0] == "pgm_main_i(" && (String)((ArrayList)pred[4])[1] == generatorNo.ToString())
				{
					// Keeps a main entry only when the fifth element's sublist names this
					// generator. The class name and id form the key, and the lowercased object
					// name maps to the lowercased third item of that sublist.
					mains[mainId((string)pred[1], (string)pred[2])] = true;
					mainNames[((string)pred[3]).ToLower()] = ((String)((ArrayList)pred[4])[2]).ToLower();
				}
				// Property entries are recorded regardless of generator, keyed by the lowercased
				// object name.
				if ((String)pred[0] == "pgm_prop_i(" && (String)pred[4] == "GENERATE")
					generateObject[((string)pred[3]).ToLower()] = true;
			}

		}

		/// <summary>
		/// For example, ("proc", " 12") gives "proc0012".
		/// </summary>
		private string mainId(string clsName, string id)
		{
			return clsName + id.Trim().PadLeft(4, '0');
		}


		/// <summary>
		/// Lookups are case-sensitive against lowercased keys and return null for an unknown name.
		/// </summary>
		public string GetMainName(string objName)
		{
			return (string)mainNames[objName];
		}

		public bool NotGenerateObject(string objName)
		{
			return generateObject.Contains(objName);
		}

        /// <summary>
        /// Use this only when you know the classname is one of: proc, trn, web, rpt, etc.
        /// </summary>
        public bool IsMainObjectByClassId(string clsNum, string id)
		{
			// For example, ("1", "5") checks "proc0005". Unknown class numbers convert to "",
			// leaving only the padded id as key.
			if (mains.Contains(mainId(convertClsNumToClsName(clsNum), id)))
			{
				return true;
			}
			else
			{
				return false;
			}
		}
        public bool IsMainObjectByTypeId(string clsName, string id)
		{
			if (mains.Contains(mainId(clsName, id)))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		public string convertClsNumToClsName(string clsNum)
		{
			switch (clsNum)
			{
				case "0": return "trn";
				case "1": return "proc";
				case "2": return "rpt";
				case "13": return "web";
				case "4": return "scr";
				case "33": return "mnproc";
                    case "42": return "svcgrp";
				case "14": return "";
				default: return "";
			}
		}


	}
	#endregion

	#region Called object collection

	public class CalledObject
	{
		private string sourceName;
		private string className;

		public CalledObject()
		{
			sourceName = "";
			className = "";
		}

		public CalledObject(string sourceName, string className)
		{
			this.SourceName = sourceName;
			this.className = className;
		}

		public String SourceName
		{
			get { return sourceName; }
			set { sourceName = value; }
		}

		public String ClassName
		{
			get { return className; }
			set { className = value; }
		}
	}
	#endregion

	/// <summary>
	/// Maps a key to the CalledObject sources of a build plan, and accumulates the feature flags of
	/// the descriptions passed to Support.
	/// </summary>
	public class CalledObjectCollection : System.Collections.IEnumerable
	{
		private Hashtable objCollection;

		public bool OfficeSupport { get; private set; }
		public bool MailSupport { get; private set; }
		public bool PDFSupport { get; private set; }
		public bool FileSupport { get; private set; }
        public bool SearchableSupport { get; private set; }

		public CalledObjectCollection()
		{
			objCollection = new Hashtable();
		}

		public CalledObject this[string s]
		{
			get
			{
				// Reading a missing key creates and stores an empty CalledObject, so lookups add
				// entries. Use Contains to test without adding.
				CalledObject o = (CalledObject)objCollection[s];
				if (o == null)
				{
					o = new CalledObject();
					objCollection.Add(s, o);
				}
				return o;
			}
			set
			{
				objCollection[s] = value;
			}
		}

		public bool Contains(string s)
		{		
			return objCollection.Contains(s);
		}

		public IEnumerator GetEnumerator()
		{
			// Yields the CalledObject values, in Hashtable order.
			return new CalledObjectEnumerator(objCollection.GetEnumerator());
		}

		internal void Support(ObjectBuildDescription refItem)
		{
			// Flags are ORed in, so once any description needs a feature it stays on.
			FileSupport |= refItem.FileSupport;
			MailSupport |= refItem.MailSupport;
			OfficeSupport |= refItem.OfficeSupport;
			PDFSupport |= refItem.PDFSupport;
            SearchableSupport |= refItem.SearchableSupport;
		}
	}

	/// <summary>
	/// Wraps the Hashtable enumerator so that Current returns the entry's value instead of the
	/// DictionaryEntry.
	/// </summary>
	public class CalledObjectEnumerator : System.Collections.IEnumerator
	{
		private IEnumerator hashEn;
		public CalledObjectEnumerator(IEnumerator en)
		{
			hashEn = en;
		}

		public object Current
		{
			get
			{
				return ((System.Collections.DictionaryEntry)hashEn.Current).Value;
			}
		}

		public bool MoveNext()
		{
			return hashEn.MoveNext();
		}
		public void Reset()
		{
			hashEn.Reset();
		}
	}

	/// <summary>
	/// Derives from MarshalByRefObject, so calls on it can cross an application domain boundary.
	/// </summary>
	public class RemotableBuilder : System.MarshalByRefObject
	{
		public bool Build(string infoFileName, string objName, string targetType, short traceLevel)
		{
			ListDictionary varMap = new ListDictionary();

			// The compiler path comes from the "csc" environment variable, or "csc.exe" when it is
			// unset.
			string csc = Environment.GetEnvironmentVariable("csc");
			if (csc == null)
				varMap.Add("csc", "csc.exe");
			else
				varMap.Add("csc", csc);

				AssemblyBuilder assemblyBuilder = new AssemblyBuilder(varMap, infoFileName, traceLevel, false);
				// The non-short-circuit & always calls EndBuildService, even when Build fails.
				return assemblyBuilder.Build(objName, targetType) & assemblyBuilder.EndBuildService();
		}

		public bool BuildFromXml(string infoFileName, string fileName, short traceLevel)
		{
			ListDictionary varMap = new ListDictionary();

			string csc = Environment.GetEnvironmentVariable("csc");
			if (csc == null)
				varMap.Add("csc", "csc.exe");
			else
				varMap.Add("csc", csc);
			Console.WriteLine("=============================================================");
			Console.WriteLine("Build from XML:" + fileName + "              " + DateTime.Now.ToString());
			Console.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
			AssemblyBuilder assemblyBuilder = new AssemblyBuilder(varMap, infoFileName, traceLevel, false);
			return assemblyBuilder.BuildFromXML(fileName) & assemblyBuilder.EndBuildService();
		}
	}

	/// <summary>
	/// One dependency of a build description: a name or path, its kind, optional arguments such as
	/// the static path for copies, and post-build and force flags.
	/// </summary>
	public class ObjectReference
	{
		string reference;
		object args;
		ObjectReferenceType type;
		bool isPostBuild;
		bool force;
		internal bool isTarget;
        public bool IsBC { get; set; }

		public ObjectReference()
		{
		}

		public ObjectReference(string objRef, ObjectReferenceType objType)
			: this(objRef, null, objType)
		{
		}


		public ObjectReference(string objRef, object args, ObjectReferenceType objType)
			: this(objRef, args, objType, false)
		{
		}

		public ObjectReference(string objRef, object args, ObjectReferenceType objType, bool force)
		{
			this.reference = objRef;
			this.type = objType;
			this.args = args;
			this.Force = force;
		}


		public string Reference
		{
			get { return reference; }
			set { reference = value; }
		}

		public ObjectReferenceType Type
		{
			get { return type; }
			set { type = value; }
		}

		public object Arguments
		{
			get { return args; }
		}


		public bool IsPostBuild
		{
			get { return this.isPostBuild; }
			set { this.isPostBuild = value; }
		}

		public bool Force
		{
			get { return this.force; }
			set { this.force = value; }
		}

		public override bool Equals(object obj)
		{
			// Equality covers only the runtime type, the reference text (case-sensitive) and the
			// reference type. Arguments, IsPostBuild, Force and IsBC are ignored.
			return obj.GetType().Equals(this.GetType()) && reference.Equals(((ObjectReference)obj).reference) && type == ((ObjectReference)obj).type;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
