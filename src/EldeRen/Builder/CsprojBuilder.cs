/*
 * Builds MSBuild projects for a list of targets and returns 0 for success or 1 for failure. It
 * switches GxBaseBuilder into MSBuild mode and stores the properties in its static fields. It
 * clears the project-hash cache when the model id changes. A lone reorganization target goes
 * straight to BuildRspsAndCompileCollection in reorganization mode. A "developermenu" target is
 * replaced by the targets listed in its .bld file, and its project template is written before the
 * whole list is built.
 */
using Jalnora.Common.Collections;
using EldeRen.Builder;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace EldeRen.Builder
{
	public class CsprojBuilder
	{
		public static string PLATFORM_TARGET = "PLATFORM_TARGET";
		public static string REFERENCES = "REFERENCES";
		/// <summary>
		/// The cache is keyed by ordinal string comparison and is emptied whenever BuildCsProj sees
		/// a different model id.
		/// </summary>
		internal static LRUDictionary<string, byte[]> ProjectHashes = new LRUDictionary<string, byte[]>(0, StringComparer.Ordinal);

		/// <summary>
		/// Starts at 0, so the first call with model id 0 keeps the existing cache.
		/// </summary>
		internal static int ModelId;
		internal const int DEFAULT_MAX_PROJECT_HASHES = 100000;
		[STAThread]
		public static int BuildCsProj(TargetCollection targets, int generator, Dictionary<string, string> properties, int modelId, bool anySDT = true)
		{
			if (targets == null || targets.Count == 0)
			{
				Console.WriteLine("EldeRen Csproj Builder v1.0");
				Console.WriteLine("main_target is empty");
				return (1);
			}
			try
			{
				GxBaseBuilder bld = new BldObject();
				// These are static settings, so they apply to every builder in the process from
				// here on.
				GxBaseBuilder.CompileWithMSBuild = true;
				GxBaseBuilder.properties = properties;
				if (modelId != ModelId)
				{
					ProjectHashes.Clear();
					ModelId = modelId;
				}
				// The match ignores case and applies only when this is the only target.
				if (targets.Count == 1 && (targets[0] as TargetToBuild).name.ToLower() == "reorganization")
				{
					// Csproj builder that should handle the reorganization for the combinations of options SDTSEPARATEPROJECT and CSHARPBUILDER
					return bld.BuildRspsAndCompileCollection(targets, true, generator, anySDT) ? 0 : 1;
				}

				// Enumerating a snapshot lets the loop remove and add targets without invalidating
				// the ArrayList enumerator. Targets added here are not revisited by this loop.
				foreach (TargetToBuild target in targets.ToArray())
				{
					// This comparison is case-sensitive, unlike the reorganization check.
					if (target.name == "developermenu")
					{
						targets.Remove(target);
						// Reads "developermenu.bld" from the working directory, and each line
						// becomes a "dll" target.
						string[] lines = File.ReadAllLines(target.name + ".bld");
						foreach (string line in lines)
						{
							targets.Add(line, "dll");
						}

						// The info file name embeds the generator number, for example bld15.info
						// for generator 15.
						AssemblyBuilder assemblyBuilder = new AssemblyBuilder(new ListDictionary(), string.Format("bld{0}.info", generator), 0, false);

						CSharpObjectBuildDescription objDesc = new CSharpObjectBuildDescription();
						objDesc.LoadPlatformInfo(assemblyBuilder.GetPlatformBuilder(), ObjectReferenceType.InnerRef);
						objDesc.LoadCommon(target.name.ToLower());

						objDesc.ObjGuid = Guid.Empty.ToString();

						objDesc.BuildCSprojTpl(assemblyBuilder, objDesc, new CalledObjectCollection(), String.Empty, lines, false, "", "");


					}
				}
				return bld.BuildRspsAndCompileCollection(targets, false, generator, anySDT) ? 0 : 1;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex);
				return 1;
			}
		}
	}
}
