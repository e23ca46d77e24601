using System.Collections.Generic;
using System.IO;
using Xunit;

namespace GxBaseBuilder.Tests
{
	public class JavaBuilderTests
	{
		[Fact]
		public void BuildsTargetWithItsReferencesAndDeletesItsMarker()
		{
			string dir = Fixture.Folder(new Dictionary<string, string>
			{
				["bld11.info"] = "GeneratorNumber=11\nModelNumber=1\nStatePath=state/\nCompilePath=compile/\nModelPath=./\n",
				["state/state11_1_hello.ari"] = "current_obj_i(hello, proc, 5).\nij_object_dependency(hello, [], [], [x, greeter], 5).\n",
				["hello.java"] = "public class hello { public static void main(String[] a) { greeter.greet(); } }",
				["greeter.java"] = "public class greeter { static void greet() { } }",
				["compile/compile11_1_hello.gxc"] = "",
			});

			string output;
			Assert.Equal(0, Fixture.Run("JavaBuilder.exe", dir, out output, "-f", "hello"));
			Assert.Contains("Build succeeded.", output);
			Assert.True(File.Exists(Path.Combine(dir, "hello.class")));
			Assert.True(File.Exists(Path.Combine(dir, "greeter.class")));
			Assert.False(File.Exists(Path.Combine(dir, "compile/compile11_1_hello.gxc")));

			Assert.Equal(1, Fixture.Run("JavaBuilder.exe", dir, out output));
			Assert.Contains("Usage: JavaBuilder -f main_target", output);
		}
	}
}
