/*
 * Build description for files that are only copied, not compiled. Load records the name without
 * reading any state. Make queues every included source for copying into targetPath, then copies
 * them, and returns false if any copy fails.
 */
using System;

namespace EldeRen.Builder
{
	public class JavaCopyObjectBuildDescription : JavaObjectBuildDescriptionBase
	{
		private string targetPath;

		public JavaCopyObjectBuildDescription(JavaPlatformBuilder platformBuilder, ObjectReferenceType type, string targetPath):base(platformBuilder, type)
		{
			this.targetPath = targetPath;
		}

		public override bool Load(string objName, string path, AssemblyBuilderMonitor monitor, ObjectNamesStore objNames, MainInfoStore mains, BuildType assemblyBuildType, bool isWebGenerator, bool isNetDeveloperMenu, string staticPath)
		{
			this.name = objName;
			this.isTarget = false;
			this.callingStubName = "";
			this.isWebGenerator = isWebGenerator;
			return true;
		}

		protected override string buildTargetName(string name, string targetType)
		{
			// Example: " x.js " with targetPath "out\" gives "out\x.js".
			return targetPath + name.Trim();
		}

		protected override string buildSourceName(string name)
		{
			return name.Trim();
		}
		
		public override bool Make(CalledObjectCollection sourcesToInclude)
		{
			foreach (CalledObject calledObj in sourcesToInclude)
			{
				addFileToCopy(calledObj.SourceName, targetPath);
			}
			return copyFiles();
		}

		public override bool needCurrentObjectReference()
		{
			return true;
		}
	}
}
