/*
 * Turns a loaded object description into C# build artifacts: a call-factory source file, an
 * MSBuild project file built from a template, or a compiler response file, and then optionally
 * runs the compile. endStateLoad and stateLineLoad record, per object, its target kind, stub name
 * and parameters in a Hashtable of ObjectCalledInfo entries; buildCallFactory later reads that
 * table by object name to emit one static method per included source. The parms list is attached
 * to the ObjectCalledInfo by reference, so parameters added to it after endStateLoad still reach
 * the factory generator. Generated project and config files are rewritten only when their content
 * changes, using a hash cache held in CsprojBuilder.ProjectHashes.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Xml.XPath;
using System.Security.Cryptography;
using System.Globalization;

namespace EldeRen.Builder
{
	/// <summary>
	/// C# build description for one object: decides whether it is built, as an executable or a
	/// library, and produces the project or response file that compiles it.
	/// </summary>
	public class CSharpObjectBuildDescription : CSharpObjectBuildDescriptionBase
	{
		public CSharpObjectBuildDescription()
			: base()
		{

		}
		public CSharpObjectBuildDescription(Hashtable objCalledInfoStore, CSharpPlatformBuilder platformBuilder, ObjectReferenceType type)
			: base(objCalledInfoStore, platformBuilder, type)
		{
		}

		/// <summary>
		/// Runs once the object's state has been read. It sets isTarget, callingStubName,
		/// targetType and targetPlatform, then registers the object's call info in the shared store
		/// under FullName and, for main objects, also under the stub name.
		/// </summary>
		protected override void endStateLoad(string path, string objType, string id, ObjectNamesStore objNames, MainInfoStore mains, string mainType, BuildType assemblyBuildType)
		{
			try
			{

				// Main objects and every web or trn object start as build targets; the _bc and
				// redundancy checks below can still clear this.
				if (mains.IsMainObjectByTypeId(objType, id) || objType == "web" || objType == "trn")
				{
					isTarget = true;
				}
				bool isBC = false;
				if (mains.IsMainObjectByTypeId(objType, id) && objType != "web" && objType != "trn")
				{

					if (!string.IsNullOrEmpty(mainType))
					{ //If there is gymain or sdmain, stubName is like "hstub.cs"
						callingStubName = buildStubName(objType, mainType, name);
					}
					else //If not, stubName is like "h.cs"
					{
						callingStubName = buildSourceName(name);
					}
				}
				else
				{
					callingStubName = "";
				}

				// A name ending in _bc marks a business component, which is never a target even
				// when it is a main object or a web/trn.
				if (name.EndsWith("_bc"))
				{
					isTarget = false;
					isBC = true;
				}

				// IsRedundancyProc overrides every earlier decision that made this a target.
				if (IsRedundancyProc)
					isTarget = false;

				// A CLINE main object, or any object whose mainType is CUTILITY, builds as an
				// executable; CUTILITY additionally pins the platform to x86.
				if (mains.IsMainObjectByTypeId(objType, id) && mainType == "CLINE" || mainType == "CUTILITY")
				{
					targetType = ObjectBuildDescription.TARGET_EXE;
					if (mainType == "CUTILITY")
					{
						targetPlatform = "x86";

					}
				}
				else if (mains.IsMainObjectByTypeId(objType, id) && mainType == "INTERNAL" && platformBuilder.isNetCore &&
					(objType == "proc" || objType == "rpt") && !isWebProc)
				{
					targetType = ObjectBuildDescription.TARGET_EXE;
				}
				else
					targetType = ObjectBuildDescription.TARGET_LIBRARY;

				// The store may already hold an entry for this name, so it is reused and updated
				// in place instead of being replaced.
				ObjectCalledInfo objInfo = (ObjectCalledInfo)objCalledInfoStore[FullName];
				if (objInfo == null)
				{
					objInfo = new ObjectCalledInfo();
					objCalledInfoStore[FullName] = objInfo;
				}
				objInfo.ActionOnCall = FactoryAction.CompileAndExecute;
				// HTTP main objects and web/trn objects are compiled but never executed through
				// the factory, so buildCallFactory emits a parameterless Compile_ method for them.
				if ((mains.IsMainObjectByTypeId(objType, id) && mainType == "HTTP") || objType == "web" || objType == "trn")
				{
					objInfo.ActionOnCall = FactoryAction.CompileOnly;
				}
				// Assigned by reference: later additions to parms show up in this entry.
				objInfo.Parms = parms;
				objInfo.isBusinessComponent = isBC;
				// The stub name minus its three-character ".cs" extension (for example "hstub.cs"
				// becomes "hstub") is added as a second key, so the factory finds the same info
				// under either name.
				if (callingStubName.Trim().Length > 0)
				{
					objCalledInfoStore[callingStubName.Substring(0, callingStubName.Length - 3)] = objInfo;
				}

			}
			catch
			{
				// Any failure is rethrown as a plain Exception that carries only the path, without
				// the original exception.
				throw new Exception("Failed to load" + path + ".");
			}
		}

		/// <summary>
		/// Handles one parsed predicate: pred[0] is the head token, and the following elements hold
		/// its arguments as nested lists.
		/// </summary>
		protected override void stateLineLoad(ArrayList pred, string objType, ObjectBuildDescription obd)
		{
			if ((string)pred[0] == "obj_parms_i(" && pred.Count > 1)
			{
				// pred[1] lists "type name" strings and pred[2] lists IO entries at matching
				// indexes; index 0 of both is skipped.
				ArrayList parmsType = (ArrayList)pred[1];
				ArrayList parmsIO = (ArrayList)pred[2];
				if (parmsType.Count > 1) //First parameter is context.
				{
					for (int i = 1; i < parmsType.Count; i++)
					{
						string parmType = (string)parmsType[i];
						// The entry is split at its first space: "int count" yields type "int" and
						// name "count". The IO word is the third item of the matching IO entry, so
						// every entry needs a space and an IO list of at least three items.
						parms.Add(new ObjectParm(parmType.Substring(parmType.IndexOf(" ") + 1), parmType.Substring(0, parmType.IndexOf(" ")), gxToCsharpIO((string)((ArrayList)parmsIO[i])[2])));
					}

				}
			}
			// For web apps, every non-_bc trn or web object gets its script copied to staticPath
			// after the build; the manifest and service-worker files are copied only if they
			// exist.
			if (platformBuilder.isWebApp)
			{
				if (objType.Equals("trn") || objType.Equals("web"))
				{
					if (!name.EndsWith("_bc"))
					{
						// We always create this element because the name is not corrected if the source name is changed.
						addPostBuildReference(references, new ObjectReference(name + ".js", platformBuilder.staticPath, ObjectReferenceType.Copy));
						addPostBuildReference(references, new ObjectReference(name + ".manifest.json", platformBuilder.staticPath, ObjectReferenceType.CopyIfExists));
						addPostBuildReference(references, new ObjectReference("manifest.json", platformBuilder.staticPath, ObjectReferenceType.CopyIfExists));
						addPostBuildReference(references, new ObjectReference(name + ".service-worker.js", platformBuilder.staticPath, ObjectReferenceType.CopyIfExists));
						addPostBuildReference(references, new ObjectReference("service-worker.js", platformBuilder.staticPath, ObjectReferenceType.CopyIfExists));
					}
				}
			}
			// User-control folders are mirrored under staticPath, joined with a backslash, unless
			// staticPath is empty or ".".
			if ((string)pred[0] == "ij_usercontrol_directory_i(" && !string.IsNullOrEmpty(platformBuilder.staticPath) && !(platformBuilder.staticPath == "."))
			{
				string folder = (string)pred[1];
				platformBuilder.CopyFolder(folder, platformBuilder.staticPath + "\\" + folder, obd);
			}
		}
		/// <summary>
		/// Maps "out" to out and "inout" to ref; any other value, such as an input parameter, maps
		/// to "", so the generated signature carries no modifier.
		/// </summary>
		string gxToCsharpIO(string gxIO)
		{
			if (gxIO == "out") return "out";
			if (gxIO == "inout") return "ref";
			return "";
		}

		protected override string buildTargetName(string name, string targetType)
		{
			string objName = CSharpBuilderHelper.FullnameToFilename(name.Trim());
			if (targetType == ObjectBuildDescription.TARGET_EXE)
			{
				return "bin" + Path.DirectorySeparatorChar + objName + ".exe";
			}
			else
				return "bin" + Path.DirectorySeparatorChar + objName + ".dll";

		}

		protected override string buildTargetRelativeName(string name)
		{
			return CSharpBuilderHelper.FullnameToFilename(name.Trim());
		}
		protected override string buildSourceName(string name)
		{
			return name.Trim() + ".cs";
		}
		/// <summary>
		/// Drops the first character of the class name and keeps the namespace prefix; with no
		/// namespace, "hmain" becomes "main.cs".
		/// </summary>
		protected override string buildStubName(string objType, string mainType, string name)
		{
			string namespaceName, className;

			Utils.ParseName(name, out namespaceName, out className);

			if (namespaceName.Length > 0)
				return namespaceName + className.Substring(1) + ".cs";
			else
				return name.Substring(1) + ".cs";
		}
		/// <summary>
		/// In Build mode the call factory is regenerated. In any other mode a stale factory file is
		/// deleted, and errors from that delete are ignored.
		/// </summary>
		public override bool Make(CalledObjectCollection sourcesToInclude, string appNameSpace, BuildType assemblyBuildType, string infoFileName)
		{
			if (assemblyBuildType == BuildType.Build)
			{
				buildCallFactory(this, sourcesToInclude, appNameSpace, assemblyBuildType, infoFileName);
			}
			else
			{
				try
				{
					File.Delete(this.FullName + "_CallFactory.cs");
				}
				catch
				{

				}
			}
			if (GxBaseBuilder.CompileWithMSBuild)
			{
				// Every MSBuild project references the <appNameSpace>.Common project.
				BuildCSproj(null, this, sourcesToInclude, string.Format("{0}.Common", appNameSpace));
				// Under the NETCORE generator, a svcgrp object gets a second _grpc project from
				// CsSvc.template, along with its launch and app settings files.
				if (!string.IsNullOrEmpty(ObjType) && ObjType.Equals("svcgrp"))
				{
					if (GxBaseBuilder.properties != null && GxBaseBuilder.properties.ContainsKey("Generator"))
					{
						if (GxBaseBuilder.properties["Generator"].Equals(Generators.NETCORE.ToString()))
						{
							// Example: AssemblyShortName "App.Services" gives "app\services", so
							// the sources are app\services_grpc_service.cs and
							// app\services_startup.cs.
							string projLocation = AssemblyShortName.ToLower().Replace(".", "\\");
							string gRPCService = projLocation + "_grpc_service";
							string gRPCStartup = projLocation + "_startup";
							// These are added only after the main project has been written, so
							// only the _grpc project lists them. They stay in the caller's
							// collection afterwards.
							sourcesToInclude[gRPCService] = new CalledObject(gRPCService + ".cs", gRPCService);
							sourcesToInclude[gRPCStartup] = new CalledObject(gRPCStartup + ".cs", gRPCStartup);
							BuildCSproj(null, this, sourcesToInclude, string.Format("{0}.Common", appNameSpace), false, "CsSvc.template", "_grpc");
							BuildConfigFile(AssemblyShortName);
						}
					}
				}
				// With MSBuild, a compile runs here only when CompileWithMSBuildFromXML is set;
				// otherwise the project is just written and true is returned.
				return GxBaseBuilder.CompileWithMSBuildFromXML ? platformBuilder.Compile(this.FullName) : true;
			}
			else
			{
				// Without MSBuild, a response file is written and the compile is handed to the
				// platform builder.
				BuildRSP(this, sourcesToInclude);
				return platformBuilder.Compile(this.FullName);
			}
		}
		/// <summary>
		/// Writes &lt;FullName&gt;_CallFactory.cs, which contains an ObjectFactory class with one
		/// static method per included source. The method bodies come from factoryCall, and the file
		/// is then added to sourcesToInclude so it compiles into the same assembly.
		/// </summary>
		private void buildCallFactory(ObjectBuildDescription obj, CalledObjectCollection sourcesToInclude, string appNameSpace, BuildType assemblyBuildType, string infoFileName)
		{
			StreamWriter sw = new StreamWriter(obj.FullName + "_CallFactory.cs", false);

			sw.WriteLine("using System;");
			sw.WriteLine("using System.IO;");
			sw.WriteLine("using EldeRen.Builder;");
			if (appNameSpace.Trim().Length > 0)
			{
				sw.WriteLine("using " + appNameSpace + ";");
			}
			sw.WriteLine("using EldeRen.Metadata;");
			sw.WriteLine("using EldeRen.Http;");
			sw.WriteLine("using EldeRen.Http.Client;");
			sw.WriteLine("using EldeRen.Http.Server;");
			sw.WriteLine("using EldeRen.Application;");
			sw.WriteLine("using EldeRen.Data.ADO;");
			sw.WriteLine("using EldeRen.Utils;");
			sw.WriteLine("using EldeRen.XML;");
			sw.WriteLine("using System.Runtime.Remoting;");
			sw.WriteLine("using System.Runtime.Remoting.Channels;");
			sw.WriteLine("using System.Runtime.Remoting.Channels.Http;");

			sw.WriteLine("internal class ObjectFactory {");
			bool isConfigureToBeAdded = false;
			foreach (CalledObject calledObj in sourcesToInclude)
			{
				string objectName = calledObj.ClassName;
				// The object's own source is looked up by FullName and every other source by its
				// class name, matching the keys stored by endStateLoad.
				if (calledObj.SourceName == obj.SourceName)
					objectName = obj.FullName;

				ObjectCalledInfo objInfo = (ObjectCalledInfo)objCalledInfoStore[objectName];
				ArrayList parms = null;
				if (objInfo != null)
					parms = objInfo.Parms;
				if (objInfo != null && objInfo.ActionOnCall == FactoryAction.CompileOnly)
				{
					sw.Write("   public static void Compile_" + objectName + "( IGxContext context)");
					isConfigureToBeAdded = true;
				}
				else
				{
					// Example: one parameter with IO "out", type "int" and name "n" produces
					// "CompileAndExecute_x( IGxContext context, string methodName , out int n )".
					// An empty IO leaves only an extra space.
					sw.Write("   public static void CompileAndExecute_" + objectName + "( IGxContext context, string methodName ");
					if (parms != null)
					{
						foreach (ObjectParm parm in parms)
						{
							sw.Write(", " + parm.IO + " " + parm.Type + " " + parm.Name);
						}
					}
					sw.WriteLine(" )");
					// The flag becomes true as soon as any source is listed, because both branches
					// set it.
					isConfigureToBeAdded = true;
				}
				sw.WriteLine("   {");
				factoryCall(sw, objectName, objInfo, appNameSpace, assemblyBuildType, infoFileName);
				sw.WriteLine("   }");
			}
			// configure() is emitted only in Build mode, which is the only mode whose method
			// bodies call it.
			if (isConfigureToBeAdded && assemblyBuildType == BuildType.Build)
			{
				sw.WriteLine("   static void configure()");
				sw.WriteLine("   {");
				sw.WriteLine("      if ( RemotingConfiguration.IsWellKnownClientType( \"EldeRen.Builder.RemotableBuilder\", \"GxBaseBuilder\") == null) ");
				sw.WriteLine("      {");
				sw.WriteLine("         if (File.Exists( \"BuildClient.config\"))");
				sw.WriteLine("            RemotingConfiguration.Configure(\"BuildClient.config\");");
				sw.WriteLine("         else");
				sw.WriteLine("         {");
				sw.WriteLine("            ChannelServices.RegisterChannel(new HttpChannel());");
				sw.WriteLine("            RemotingConfiguration.RegisterWellKnownClientType( new WellKnownClientTypeEntry(typeof(EldeRen.Builder.RemotableBuilder), \"http://localhost:8989/RemotableBuilder.rem\"));");
				sw.WriteLine("         }");
				sw.WriteLine("      }");
				sw.WriteLine("   }");
			}
			sw.WriteLine("}");
			sw.Close();
			// Keyed by "<FullName>_CallFactory", with an empty class name.
			sourcesToInclude[obj.FullName + "_CallFactory"] = new CalledObject(obj.FullName + "_CallFactory.cs", "");
		}
		/// <summary>
		/// Writes one factory method body. When there is no call info, the body stays empty.
		/// </summary>
		private void factoryCall(StreamWriter sw, string objName, ObjectCalledInfo objInfo, string appNameSpace, BuildType assemblyBuildType, string infoFileName)
		{
			if (objInfo == null)
				return;
			ArrayList parms = objInfo.Parms;
			if (assemblyBuildType == BuildType.Build)
			{
				// In Build mode the generated body sets up remoting, asks the remote builder to
				// build the object, and then, for CompileAndExecute, runs it by reflection.
				sw.WriteLine("      configure();");
				sw.WriteLine("      new RemotableBuilder().Build( \"" + infoFileName + "\", \"" + objName + "\", \"dll\", 0 );");
				if (objInfo.ActionOnCall == FactoryAction.CompileAndExecute)
				{
					sw.Write("      object[] parms = new object[] {");
					if (parms != null)
					{
						ObjectParm parm;
						for (int i = 0; i < parms.Count; i++)
						{
							parm = (ObjectParm)parms[i];
							// C# cannot read an out parameter before assigning it, so its slot in
							// the argument array gets a typed default literal instead.
							if (parm.IO == "out")
							{
								sw.Write(defaultValue(parm.Type));
							}
							else
							{
								sw.Write(parm.Name);
							}
							if (i + 1 < parms.Count)
							{
								sw.Write(",");
							}
						}
					}
					sw.WriteLine(" };");
					// The class is resolved as "<appNameSpace>.<objName>" and constructed with the
					// context as its only argument.
					sw.WriteLine("      ClassLoader.Execute(\"" + objName + "\", \"" + appNameSpace + "." + objName + "\", new Object[] {context}, methodName, parms);");
					if (parms != null)
					{
						ObjectParm parm;
						for (int i = 0; i < parms.Count; i++)
						{
							parm = (ObjectParm)parms[i];
							// Out and ref values are copied back from the same array index, e.g.
							// "n = (int)(parms[0]);".
							if (parm.IO == "out" || parm.IO == "ref")
							{
								sw.WriteLine("      " + parm.Name + " = (" + parm.Type + ")(parms[" + i.ToString() + "]);");
							}

						}
					}

				}
			}
			else
			{//BuildType.Compile
				if (objInfo.ActionOnCall == FactoryAction.CompileAndExecute)
				{
					// In Compile mode the object is constructed and executed directly, with each
					// argument carrying its out or ref modifier.
					sw.Write("      new " + objName + "(context).execute(");
					if (parms != null)
					{
						ObjectParm parm;
						for (int i = 0; i < parms.Count; i++)
						{
							parm = (ObjectParm)parms[i];
							sw.Write(parm.IO + " " + parm.Name);
							if (i + 1 < parms.Count)
							{
								sw.Write(",");
							}
						}
					}
					sw.WriteLine(" );");
				}

			}
		}
		/// <summary>
		/// Numeric types give "0", string gives an empty string literal, bool gives "false", and
		/// every other type gives "null".
		/// </summary>
		private string defaultValue(string type)
		{
			switch (type)
			{
				case "short":
				case "int":
				case "long":
				case "double":
				case "decimal":
					return "0";
				case "string":
					return "\"\"";
				case "bool":
					return "false";
				default:
					return "null";
			}
		}

		/// <summary>
		/// The response file is named after the object's file name plus ".rsp". It holds the
		/// target-type options, references, /out, an optional /platform, and then one source per
		/// line; sources with empty names are skipped.
		/// </summary>
		private void BuildRSP(ObjectBuildDescription obj, CalledObjectCollection sourcesToInclude)
		{
			StreamWriter sw = new StreamWriter(CSharpBuilderHelper.FullnameToFilename(obj.FullName) + ".rsp", false);
			AddCompileOptions(obj, sw);
			// Must run before the source loop so that any assembly-info or stub sources it adds
			// are listed.
			AddOtherBuildOptions(obj, sourcesToInclude);
			AddExternalReferences(obj, sw);
			sw.WriteLine("/r:GxBaseBuilder.dll");
			sw.WriteLine("/out:" + obj.AssemblyName);
			if (!string.IsNullOrEmpty(obj.TargetPlatform))
			{
				sw.WriteLine("/platform:" + obj.TargetPlatform);
			}
			foreach (CalledObject co in sourcesToInclude)
			{
				string sourceName = co.SourceName.Trim();
				if (sourceName.Length > 0)
				{
					sw.WriteLine(sourceName);
				}
			}
			sw.Close();
		}
		/// <summary>
		/// Rebuilds the project from "&lt;rsp&gt;.bld" files, but only when the .csproj is missing
		/// or GxBaseBuilder.checkTime reports it stale against the first list's .bld file.
		/// </summary>
		public void BuildCSProjFromRsp(AssemblyBuilder ab, string appNamespace, ObjectBuildDescription obj, List<string> rspList, bool isReorg = false)
		{
			if (rspList != null && rspList.Count > 0)
			{
				string csprojName = CSharpBuilderHelper.CsprojFullName(obj);
				if (!File.Exists(csprojName) || GxBaseBuilder.checkTime(csprojName, string.Format("{0}.bld", new System.IO.FileInfo(rspList.First()).FullName)))
				{
					CalledObjectCollection comList = new CalledObjectCollection();
					foreach (string rsp in rspList)
					{
						string rspFilepath = string.Format("{0}.bld", rsp);
						if (File.Exists(rspFilepath))
						{
							string[] rspLines = File.ReadAllLines(rspFilepath);
							foreach (string fileContent in rspLines)
							{
								if (fileContent.EndsWith(".cs"))
								{
									// Sources are keyed by the line itself, so the same file
									// listed twice is included once.
									comList[fileContent] = new CalledObject(fileContent, fileContent);
								}
								else if (fileContent.EndsWith(".dll"))
								{
									if (fileContent.StartsWith("/r:")) //Reference
									{
										//If the /r: has a path of other directory doesn't make sense because all references will be at the same buid directory.
										int posA = fileContent.LastIndexOf('/');
										int posB = fileContent.LastIndexOf('\\');
										// Only the file name after the last slash or backslash is
										// kept; the "/r:" prefix ends at index 2, so a bare file
										// name is kept whole.
										int filePos = Math.Max(Math.Max(posA, posB), 2);
										if (filePos >= 0)
											obj.addReference(new ObjectReference(fileContent.Substring(filePos + 1), ObjectReferenceType.ExternalAssembly));
									}
									else if (!fileContent.StartsWith("/")) //For cases without /r:
									{
										obj.addReference(new ObjectReference(fileContent, ObjectReferenceType.ExternalAssembly));
									}
								}
							}
						}
					}
					// Except in reorg mode, the project imports the shared Common targets file
					// from the web folder, conditionally on that file existing.
					if (!isReorg)
					{
						obj.AddMSBuildImport("..\\..\\web\\" + appNamespace + ".Common.sdts.targets", true);
					}
					BuildCSproj(ab, obj, comList, string.Empty, isReorg);
				}
			}
		}

		/// <summary>
		/// Writes the three _grpc service settings files into BUILD_DIR/&lt;project&gt;_grpc; the
		/// launch settings go into its Properties subfolder.
		/// </summary>
		public void BuildConfigFile(string projectName)
		{
			writeConfigFile(projectName, "launchsettings.json", "launch.template", "_grpc", "Properties");
			writeConfigFile(projectName, "appsettings.json", "appsettings.template", "_grpc", "");
			writeConfigFile(projectName, "appsettings.Development.json", "appdev.template", "_grpc", "");
		}
		/// <summary>
		/// Reads the template from the working directory and replaces {ServiceName} with project
		/// plus suffix. It writes the file only when the content differs, which leaves an identical
		/// file, and its timestamp, untouched.
		/// </summary>
		public void writeConfigFile(string projectName, string projectNameWithExt, string templateName, string suffix, string subDir)
		{

			string fileContent = File.ReadAllText(templateName);
			fileContent = fileContent.Replace("{ServiceName}", projectName + suffix);
			string dir = Path.Combine(CSharpBuilderHelper.BUILD_DIR, projectName + suffix);
			if (!string.IsNullOrEmpty(subDir))
			{
				dir = Path.Combine(dir, subDir);
			}
			string projectFullPath = Path.Combine(dir, projectNameWithExt);
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);
			if (!FilesAreEqual_Hash(new FileInfo(projectFullPath), fileContent))
				File.WriteAllText(projectFullPath, fileContent);
		}

		public void BuildCSproj(AssemblyBuilder ab, ObjectBuildDescription obj, CalledObjectCollection sourcesToInclude, string commonAssembly, bool isReorg = false, string template = "", string suffix = "")
		{
			BuildCSprojTpl(ab, obj, sourcesToInclude, commonAssembly, null, isReorg, template, suffix);
		}
		/// <summary>
		/// Fills the {…} placeholders of a project template, CSProj.template unless another is
		/// given, and writes the result into BUILD_DIR/&lt;project name&gt;/.
		/// </summary>
		public void BuildCSprojTpl(AssemblyBuilder ab, ObjectBuildDescription obj, CalledObjectCollection sourcesToInclude, string commonAssembly, string[] projectReferences, bool isReorg = false, string templateName = "", string suffix = "")
		{
			if (string.IsNullOrEmpty(templateName))
			{
				templateName = "CSProj.template";
			}
            AddOtherBuildOptions(obj, sourcesToInclude);
			string externalReferences = GetCsprojExternalReferences(obj, isReorg);

			// Each non-empty source becomes a Compile item relative to $(WebDirectory).
			string compileItemTpl = "\t\t<Compile Include = \"$(WebDirectory)\\{0}\" />";
			
			StringBuilder compileItems = new StringBuilder();
			foreach (object o in sourcesToInclude)
			{
				string sourceName = ((CalledObject)o).SourceName.Trim();
				if (sourceName.Length > 0)
				{
					compileItems.AppendLine(string.Format(compileItemTpl, sourceName));
				}
			}

			string fileContent = File.ReadAllText(templateName);
			fileContent = fileContent.Replace("{Guid}", "{" + obj.ObjGuid + "}");
			fileContent = fileContent.Replace("{CompileItems}", compileItems.ToString());
			fileContent = fileContent.Replace("{AssemblyName}", obj.AssemblyShortName);
			fileContent = fileContent.Replace("{Protobuffer}", "$(WebDirectory)" + Path.DirectorySeparatorChar + "proto" + Path.DirectorySeparatorChar + obj.AssemblyShortName + ".proto");
			fileContent = fileContent.Replace("{ProtobufferShort}", obj.AssemblyShortName + ".proto");
			// Booleans are lowercased, so True becomes "true".
			fileContent = fileContent.Replace("{OfficeSupport}", sourcesToInclude.OfficeSupport.ToString().ToLower());
			fileContent = fileContent.Replace("{MailSupport}", sourcesToInclude.MailSupport.ToString().ToLower());
			bool addPostgreSQL = false;
			// && binds tighter than ||: PostgreSQL support is on when the properties contain a
			// POSTGRESQL key, or whenever CompileWithMSBuildFromXML is set.
			if (GxBaseBuilder.properties != null && GxBaseBuilder.properties.ContainsKey(Enum.GetName(typeof(DbmsType), DbmsType.POSTGRESQL)) || GxBaseBuilder.CompileWithMSBuildFromXML)
			{
				addPostgreSQL = true;
			}
			fileContent = fileContent.Replace("{PostgresqlSupport}", addPostgreSQL.ToString().ToLower());
			if (obj.MSBuildImports.Count > 0)
			{
				StringBuilder imports = new StringBuilder();
				foreach (KeyValuePair<string, bool> import in obj.MSBuildImports)
				{
					string project = string.Format("Project=\"{0}\"", import.Key);
					// An import flagged true is guarded: key "x.targets" yields <Import
					// Project="x.targets" Condition="Exists('x.targets')"/>.
					string condition = import.Value ? string.Format(" Condition=\"Exists('{0}')\"", import.Key) : "";
					imports.AppendLine("<Import " + project + condition + "/>");
				}

				fileContent = fileContent.Replace("{MSBuildImport}", imports.ToString());
			}
			else
				fileContent = fileContent.Replace("{MSBuildImport}", "");

			if (!string.IsNullOrEmpty(commonAssembly))
			{
				commonAssembly = commonAssembly.Replace(Path.DirectorySeparatorChar, '.');
			}

			string refProjectJoin = string.Empty;

			if (projectReferences != null)
			{
				// Explicit project references come first and are unconditional; the Common project
				// reference is appended last.
				refProjectJoin = refProjectJoin + String.Join(Environment.NewLine, Array.ConvertAll(projectReferences, p => BuildProjectReference(p.Replace(Path.DirectorySeparatorChar, '.'), false))) + Environment.NewLine;
			}
			if (!string.IsNullOrEmpty(commonAssembly))
			{
				refProjectJoin = refProjectJoin + BuildProjectReference(commonAssembly) + Environment.NewLine;
			}
			fileContent = fileContent.Replace("{ProjectReference}", refProjectJoin);
			// Title-casing turns a lowercase target type such as "exe" into "Exe" for the
			// OutputType element.
			fileContent = fileContent.Replace("{OutputType}", CultureInfo.CurrentCulture.TextInfo.ToTitleCase(obj.TargetType));
			fileContent = fileContent.Replace("{GenerateDependencyFile}", (this.TargetType == ObjectBuildDescription.TARGET_EXE).ToString().ToLower());
			fileContent = fileContent.Replace("{SdkType}", ObjectBuildDescription.SDK_TYPE_WEB);

			fileContent = fileContent.Replace("{ExternalReference}", externalReferences);

			string newProjectName = string.Empty, projectFileName = string.Empty;
			// A suffix gives the project its own folder and file name, so the _grpc project never
			// overwrites the main one.
			if (string.IsNullOrEmpty(suffix))
			{
				newProjectName = CSharpBuilderHelper.FullnameToFilename(obj.FullName);
				projectFileName = CSharpBuilderHelper.CsprojFullName(obj);
			}
			else
			{
				newProjectName = CSharpBuilderHelper.FullnameToFilename(obj.FullName + suffix);
				projectFileName = CSharpBuilderHelper.CsprojFullName(obj.FullName + suffix);
			}


			string dir = System.IO.Path.Combine(CSharpBuilderHelper.BUILD_DIR, newProjectName);
			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);
			newProjectName = System.IO.Path.Combine(dir, projectFileName);
			if (!FilesAreEqual_Hash(new FileInfo(newProjectName), fileContent))
				File.WriteAllText(newProjectName, fileContent);
		}
		/// <summary>
		/// Returns true only when the file exists, its length equals the string's length, and its
		/// MD5 hash matches the hash of the UTF-8 content.
		/// </summary>
		private bool FilesAreEqual_Hash(FileInfo targetFile, string newContent)
		{
			if (targetFile.Exists && (targetFile.Length == newContent.Length))
			{//if length the same we check the hash
				byte[] targetFileHash;
				// A hash cached under the file's name is used instead of reading the file from
				// disk.
				if (!CsprojBuilder.ProjectHashes.TryGetValue(targetFile.Name, out targetFileHash))
				{
					using (Stream fs = targetFile.OpenRead())
						targetFileHash = MD5.Create().ComputeHash(fs);
				}
				byte[] newProjectHash = MD5.Create().ComputeHash(new MemoryStream(UTF8Encoding.UTF8.GetBytes(newContent)));
				// The new content's hash is cached whatever the outcome, because callers write
				// that content whenever this returns false.
				CsprojBuilder.ProjectHashes[targetFile.Name] = newProjectHash;
				CsprojBuilder.ProjectHashes.ShrinkTo(CsprojBuilder.DEFAULT_MAX_PROJECT_HASHES);
				for (int i = 0; i < targetFileHash.Length; i++)
				{
					if (targetFileHash[i] != newProjectHash[i])
					{
						return false;
					}
				}
				return true;
			}
			return false;
		}
		private void AddCompileOptions(ObjectBuildDescription obj, StreamWriter sw)
		{
			// Compiler options come from a file named "<TargetType>.bld", appended verbatim to the
			// response file.
			platformBuilder.appendFileToStream(sw, obj.TargetType + ".bld");
		}
		private void AddOtherBuildOptions(ObjectBuildDescription obj, CalledObjectCollection sourcesToInclude)
		{
			// Only with the strongnamedassembly option: GxAssemblyInfo.cs is added and, for main
			// objects, the stub source as well, with its class name being the stub name minus
			// ".cs".
			if (sourcesToInclude != null && platformBuilder.bldConfigOptions.ContainsKey("strongnamedassembly"))
			{
				sourcesToInclude["GxAssemblyInfo.cs"] = new CalledObject("GxAssemblyInfo.cs", "");
				if (obj.CallingStubName.Length > 0)
				{
					sourcesToInclude[obj.CallingStubName] = new CalledObject(obj.CallingStubName, obj.CallingStubName.Substring(0, obj.CallingStubName.Length - 3));
				}
			}
		}
		private void AddExternalReferences(ObjectBuildDescription obj, StreamWriter sw)
		{
			foreach (ObjectReference objRef in obj.References)
			{
				if (objRef.Type == ObjectReferenceType.ExternalAssembly)
				{
					// Each external assembly is referenced from the bin folder, e.g.
					// "/r:bin\foo.dll".
					sw.WriteLine(string.Format("/r:bin{0}{1}", Path.DirectorySeparatorChar, objRef.Reference));
				}
			}
		}
		private string GetCsprojExternalReferences(ObjectBuildDescription obj, bool isReorg = false)
		{
			StringBuilder report = new StringBuilder();
			string libraryBld = "library.bld";
			// Outside reorg mode, every non-empty line of library.bld without a ':' becomes an
			// external reference; this skips option lines such as "/r:…".
			if (!isReorg && File.Exists(libraryBld))
			{
				string[] externalAssemblies = File.ReadAllLines(libraryBld);
				if (externalAssemblies != null && externalAssemblies.Length > 0)
					foreach (string assembly in externalAssemblies.Where(x => !string.IsNullOrEmpty(x) && x.IndexOf(':') < 0))
					{
						obj.addReference(new ObjectReference(assembly, ObjectReferenceType.ExternalAssembly));
					}
			}
			foreach (ObjectReference o in obj.References)
			{
				if (o.Type == ObjectReferenceType.ExternalAssembly)
				{
					report.Append(BuildAssemblyReference(o.Reference, o.Reference));
				}
			}
			return report.ToString();
		}
		/// <summary>
		/// Emits a Reference element whose HintPath points into $(WebBinDirectory); when
		/// conditional, the element applies only if that file exists.
		/// </summary>
		private string BuildAssemblyReference(string referenceName, string assemblyName, bool conditional = false)
		{
			string condition = string.Empty;
			if (conditional)
			{
				condition = "Condition=\"Exists('$(WebBinDirectory)" + Path.DirectorySeparatorChar + assemblyName + "')\"";
			}
			return "\t\t<Reference Include=\"" + referenceName + "\" " + condition + "> " + Environment.NewLine +
				"\t\t\t<HintPath>$(WebBinDirectory)" + Path.DirectorySeparatorChar + assemblyName + "</HintPath>" + Environment.NewLine +
				"\t\t</Reference>" + Environment.NewLine;
		}

		/// <summary>
		/// Example: "App.Common" gives &lt;ProjectReference
		/// Include=".\..\App.Common\App.Common.csproj" /&gt; on Windows. When conditional, the
		/// reference applies only while the dll is absent from $(WebBinDirectory).
		/// </summary>
		internal static string BuildProjectReference(string projectName, bool conditional = false)
		{
			string condition = string.Empty;
			if (conditional)
			{
				condition = "Condition=\"!Exists('$(WebBinDirectory)" + Path.DirectorySeparatorChar + projectName + ".dll')\"";
			}
			return "\t\t<ProjectReference Include=\"." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + projectName + Path.DirectorySeparatorChar + projectName + ".csproj\" " + condition + "/>";
		}
		protected override string NormalizeTargetType(string targetType)
		{
			// "dll" in any letter case maps to TARGET_LIBRARY; any other value, including null, is
			// returned unchanged.
			if (!string.IsNullOrEmpty(targetType) && targetType.Equals("dll", StringComparison.OrdinalIgnoreCase))
				return TARGET_LIBRARY;
			return targetType;
		}

	}
	/// <summary>
	/// Holds the state shared by the C# descriptions: the call-info store, the parameter list, the
	/// platform builder, and a queue of file copies.
	/// </summary>
	public abstract class CSharpObjectBuildDescriptionBase : ObjectBuildDescription
	{
		protected Hashtable objCalledInfoStore;
		protected ArrayList parms;
		protected CSharpPlatformBuilder platformBuilder;
		public abstract bool Make(CalledObjectCollection sourcesToInclude, string appNameSpace, BuildType assemblyBuildType, string infoFileName);
		private ArrayList filesToCopy = new ArrayList();

		public CSharpObjectBuildDescriptionBase()
		{

		}

		/// <summary>
		/// Passes a fresh Hashtable, so this description's call-info store is not shared with any
		/// other.
		/// </summary>
		public CSharpObjectBuildDescriptionBase(CSharpPlatformBuilder platformBuilder, ObjectReferenceType type)
			: this(new Hashtable(), platformBuilder, type)
		{
		}

		public override void LoadPlatformInfo(PlatformBuilder platformBuilder, ObjectReferenceType refType)
		{
			// Replaces both the store and the parameter list, dropping anything recorded before.
			objCalledInfoStore = new Hashtable();
			parms = new ArrayList();
			this.platformBuilder = (CSharpPlatformBuilder)platformBuilder;
			ReferenceType = refType;
		}

		public CSharpObjectBuildDescriptionBase(Hashtable objCalledInfoStore, CSharpPlatformBuilder platformBuilder, ObjectReferenceType type)
		{
			this.platformBuilder = platformBuilder;
			ReferenceType = type;
			this.objCalledInfoStore = objCalledInfoStore;
			parms = new ArrayList();
		}

		/// <summary>
		/// Copies each queued (source, target) pair, skipping pairs whose paths are equal, creating
		/// the target's parent folder and overwriting existing files. File.Copy errors propagate;
		/// otherwise the method returns true.
		/// </summary>
		protected bool copyFiles()
		{
			ArrayList filesToCopy = getFilesToCopy();
			for (int i = 0; i < filesToCopy.Count; i++)
			{
				string fileSource = ((string[])filesToCopy[i])[0];
				string fileTarget = ((string[])filesToCopy[i])[1];
				if (fileSource != fileTarget)
				{
					string fileToDir = Directory.GetParent(fileTarget).FullName;
					if (!Directory.Exists(fileToDir))
					{
						Directory.CreateDirectory(fileToDir);
					}
					platformBuilder.monitor.Msg(GxMsgCls.GxMsg_Info, "Copying: " + fileSource + " to " + fileTarget, (int)GxMsgCls.msgPhase.Make, GxMsgCls.msgPriority.Low);
					File.Copy(fileSource, fileTarget, true);
				}
			}
			return true;
		}

		public void addFileToCopy(string fileFrom, string fileTo)
		{
			filesToCopy.Add(new string[] { fileFrom, fileTo });
		}

		public ArrayList getFilesToCopy()
		{
			return filesToCopy;
		}

	}
	/// <summary>
	/// Per-object call data kept in the store and read by buildCallFactory and factoryCall.
	/// </summary>
	public class ObjectCalledInfo
	{
		ArrayList parms;
		FactoryAction actionOnCall;
		bool isBC;

		public ObjectCalledInfo()
		{ }

		public ArrayList Parms
		{
			get
			{
				return parms;
			}
			set
			{
				parms = value;
			}
		}

		public FactoryAction ActionOnCall
		{
			get
			{
				return actionOnCall;
			}
			set
			{
				actionOnCall = value;
			}
		}
		public bool isBusinessComponent
		{
			get
			{
				return isBC;
			}
			set
			{
				isBC = value;
			}
		}
	}
	/// <summary>
	/// One generated-method parameter: its name, its C# type, and an IO modifier that is "out",
	/// "ref" or "".
	/// </summary>
	public class ObjectParm
	{
		string name;
		string type;
		string io;
		public ObjectParm(string name, string type, string IO)
		{
			this.name = name;
			this.type = type;
			this.io = IO;
		}

		public string Name
		{
			get { return name; }
		}
		public string Type
		{
			get { return type; }
		}
		public string IO
		{
			get { return io; }
		}
	}
	public class CSharpBuilderHelper
	{
		/// <summary>
		/// Build output root, relative to the working directory.
		/// </summary>
		internal static string BUILD_DIR = ".\\..\\build";
		public static string CsprojFullName(ObjectBuildDescription obj)
		{
			return FullnameToFilename(obj.FullName) + ".csproj";
		}
		public static string CsprojFullName(string objFullName)
		{
			return FullnameToFilename(objFullName) + ".csproj";
		}

		/// <summary>
		/// Makes a file name by joining the namespace and class name, with namespace backslashes
		/// turned into dots. Double backslashes are replaced first, so each pair becomes a single
		/// dot rather than two.
		/// </summary>
		public static string FullnameToFilename(string fullName)
		{
			string namespaceName, className;
			Utils.ParseName(fullName.Trim(), out namespaceName, out className);
			namespaceName = namespaceName.Replace("\\\\", ".");
			namespaceName = namespaceName.Replace("\\", ".");
			return namespaceName + className;
		}
		public static string FilenameToFullname(string fileName)
		{
			string namespaceName, className;
			Utils.ParseName(fileName.Trim(), out namespaceName, out className);

			// Namespace dashes become backslashes.
			namespaceName = namespaceName.Replace('-', '\\');

			return namespaceName + className;

		}
	}
}
