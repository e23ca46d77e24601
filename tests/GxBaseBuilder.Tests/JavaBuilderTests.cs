/*
 * Runs JavaBuilder.exe and AndroidBuilder.exe as separate mono processes on model folders of Java
 * sources. Tests check exit codes, console text, .class files, copies into the destination and
 * static folders, and the .gxc markers under compile/. HelloModel is the common model, in which
 * hello depends on greeter, for any generator number; Names writes object-name files for tests
 * that select objects through them. Several tests run the builder twice to see which classes are
 * rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace GxBaseBuilder.Tests
{
	public class JavaBuilderTests
	{
		/// <summary>
		/// These info lines are shared. Each model adds GeneratorNumber and file names built from
		/// that number, for example bld11.info and state11_1_hello.ari.
		/// </summary>
		const string Info = "ModelNumber=1\nStatePath=state/\nCompilePath=compile/\nModelPath=./\n";

		/// <summary>The model folder of a target hello whose state lists greeter.</summary>
		static Dictionary<string, string> HelloModel(int generator, string info = "")
		{
			// The empty compile<generator>_1_hello.gxc is the marker that a successful build of
			// hello deletes.
			return new Dictionary<string, string>
			{
				["bld" + generator + ".info"] = "GeneratorNumber=" + generator + "\n" + Info + info,
				["state/state" + generator + "_1_hello.ari"] = "current_obj_i(hello, proc, 5).\nij_object_dependency(hello, [], [], [greeter], 5).\n",
				["hello.java"] = "public class hello { public static void main(String[] a) { greeter.greet(); } }",
				["greeter.java"] = "public class greeter { static void greet() { } }",
				["compile/compile" + generator + "_1_hello.gxc"] = "",
			};
		}

		/// <summary>An object-name file: one 660-character record a name; "!" before a name marks it special-purpose.</summary>
		static string Names(params string[] names)
		{
			// Worked example: "!special" loses its '!' and gets three leading spaces, giving "
			// special". It is padded to 388 characters, gets 'S' as character 389, and is then
			// padded to 660. A plain name such as "hello" gets a space in that spot instead.
			return string.Concat(names.Select(n => (n.TrimStart('!').PadLeft(n.TrimStart('!').Length + 3).PadRight(388) + (n[0] == '!' ? "S" : " ")).PadRight(660)));
		}

		[Fact]
		public void BuildsTargetWithItsReferencesAndDeletesItsMarker()
		{
			string dir = Fixture.Folder(HelloModel(11));

			string output;
			// -f names the main target. Success prints Build succeeded., compiles hello and the
			// greeter that its state names, and deletes hello's marker.
			Assert.Equal(0, Fixture.Run("JavaBuilder.exe", dir, out output, "-f", "hello"));
			Assert.Contains("Build succeeded.", output);
			Assert.True(File.Exists(Path.Combine(dir, "hello.class")));
			Assert.True(File.Exists(Path.Combine(dir, "greeter.class")));
			Assert.False(File.Exists(Path.Combine(dir, "compile/compile11_1_hello.gxc")));

			// Without arguments, the builder prints its usage and exits with 1.
			Assert.Equal(1, Fixture.Run("JavaBuilder.exe", dir, out output));
			Assert.Contains("Usage: JavaBuilder -f main_target", output);
		}

		[Fact]
		public void WebApplicationCopiesClassesAndStaticFiles()
		{
			// The whole model moves under web/, and hello becomes a web object. DestPath and
			// StaticPath point to ../dest/ and ../static/, which lie outside the folder the
			// builder runs in.
			Dictionary<string, string> model = HelloModel(12, "BuildType=prototype\nDestPath=../dest/\nStaticPath=../static/\nWebStaticFiles=style.css\nAdditionalFiles=extra.properties\n");
			model = model.ToDictionary(f => "web/" + f.Key, f => f.Value);
			model["web/state/state12_1_hello.ari"] = model["web/state/state12_1_hello.ari"].Replace("proc", "web");
			model["web/hello.js"] = model["web/style.css"] = model["web/extra.properties"] = model["web/client.cfg"] = model["web/gx_handler_chain.xml"] = "x";
			string dir = Fixture.Folder(model);

			string output;
			Assert.Equal(0, Fixture.Run("JavaBuilder.exe", Path.Combine(dir, "web"), out output, "-f", "hello"));
			// The classes, client.cfg, gx_handler_chain.xml and the AdditionalFiles entry are
			// expected in dest; the WebStaticFiles entry and hello.js are expected in static.
			foreach (string file in new[] { "dest/hello.class", "dest/greeter.class", "dest/client.cfg", "dest/gx_handler_chain.xml", "dest/extra.properties", "static/style.css", "static/hello.js" })
				Assert.True(File.Exists(Path.Combine(dir, file)), file);
		}

		[Fact]
		public void DeveloperMenuBuildsEveryGeneratedObject()
		{
			Dictionary<string, string> model = HelloModel(11);
			// The names file lists hello, special marked with '!', and skipped, which MM1.ari also
			// names in a pgm_prop_i line.
			model["GXpPRO11.001"] = Names("hello", "!special", "skipped");
			model["MM1.ari"] = "pgm_prop_i(proc, 3, skipped, GENERATE).\n";
			model["special.java"] = "class special {}";
			model["skipped.java"] = "class skipped {}";
			string dir = Fixture.Folder(model);

			// SYNCHRONIZEALL is set for the whole test process and passes to the builder process
			// it starts, so it is cleared in finally.
			Environment.SetEnvironmentVariable("SYNCHRONIZEALL", "y");
			try
			{
				string output;
				Assert.Equal(0, Fixture.Run("JavaBuilder.exe", dir, out output, "-f", "developermenu"));
			}
			finally
			{
				Environment.SetEnvironmentVariable("SYNCHRONIZEALL", null);
			}
			// Only hello and greeter may be built; special and skipped must end up with no class
			// file.
			Assert.True(File.Exists(Path.Combine(dir, "hello.class")));
			Assert.True(File.Exists(Path.Combine(dir, "greeter.class")));
			Assert.False(File.Exists(Path.Combine(dir, "special.class")));
			Assert.False(File.Exists(Path.Combine(dir, "skipped.class")));
		}

		[Fact]
		public void ReorganizationReadsItsOwnInfoFile()
		{
			// Only bld11reorg.info exists, so a pass shows that reorganization reads that file.
			// compile/x only serves to create the compile folder.
			string dir = Fixture.Folder(new Dictionary<string, string>
			{
				["bld11reorg.info"] = "GeneratorNumber=11\n" + Info,
				["compile/x"] = "",
				["reorganization.java"] = "public class reorganization { }",
			});

			string output;
			Assert.Equal(0, Fixture.Run("JavaBuilder.exe", dir, out output, "-f", "reorganization"));
			Assert.True(File.Exists(Path.Combine(dir, "reorganization.class")));
		}

		[Fact]
		public void AndroidBuildsTargetAndDeletesOnlyItsMarker()
		{
			// Generator 28 runs AndroidBuilder. LastCallTree.info names hello, and the second
			// marker, for another object, must survive the build.
			Dictionary<string, string> model = HelloModel(28, "BuildType=prototype\n");
			model["LastCallTree.info"] = "hello\n";
			model["compile/compile28_1_other.gxc"] = "";
			string dir = Fixture.Folder(model);

			string output;
			Assert.Equal(0, Fixture.Run("AndroidBuilder.exe", dir, out output, "-f", "hello"));
			Assert.DoesNotContain("unavailable", output);
			Assert.True(File.Exists(Path.Combine(dir, "hello.class")));
			Assert.True(File.Exists(Path.Combine(dir, "greeter.class")));
			Assert.False(File.Exists(Path.Combine(dir, "compile/compile28_1_hello.gxc")));
			Assert.True(File.Exists(Path.Combine(dir, "compile/compile28_1_other.gxc")));
		}

		[Fact]
		public void UpToDateClassesAreKeptAndTouchedSourcesRebuilt()
		{
			string dir = Fixture.Folder(HelloModel(11));
			string output, helloClass = Path.Combine(dir, "hello.class"), greeterClass = Path.Combine(dir, "greeter.class");
			Fixture.Run("JavaBuilder.exe", dir, out output, "-f", "hello");
			// Classes are backdated to five minutes ago and sources to six, so every output is
			// newer than its source.
			DateTime old = DateTime.Now.AddMinutes(-5);
			File.SetLastWriteTime(helloClass, old);
			File.SetLastWriteTime(greeterClass, old);
			File.SetLastWriteTime(Path.Combine(dir, "hello.java"), old.AddMinutes(-1));
			File.SetLastWriteTime(Path.Combine(dir, "greeter.java"), old.AddMinutes(-1));

			// With no source newer than its class, both class files must keep their times.
			Assert.Equal(0, Fixture.Run("JavaBuilder.exe", dir, out output, "-f", "hello"));
			Assert.Equal(old, File.GetLastWriteTime(helloClass));
			Assert.Equal(old, File.GetLastWriteTime(greeterClass));

			// Touching hello.java rebuilds only hello.class; greeter.class keeps its time even
			// though hello uses greeter.
			File.SetLastWriteTime(Path.Combine(dir, "hello.java"), DateTime.Now);
			Assert.Equal(0, Fixture.Run("JavaBuilder.exe", dir, out output, "-f", "hello"));
			Assert.True(File.GetLastWriteTime(helloClass) > old);
			Assert.Equal(old, File.GetLastWriteTime(greeterClass));
		}

		[Fact]
		public void CalledObjectsResolveThroughObjectNameFiles()
		{
			Dictionary<string, string> model = HelloModel(11, "BuildType=prototype\n");
			// hello and greeter get called_tree_i lines. The object-name files GXpPRO11.001 and
			// GXtPRO11.001, plus MM1.ari's pgm_main_i line, supply the names those lines lead to.
			model["state/state11_1_hello.ari"] += "called_tree_i(hello, x, 1, 3).\n";
			model["state/state11_1_greeter.ari"] = "current_obj_i(greeter, proc, 6).\n" +
				"called_tree_i(greeter, x, 1, 1).\ncalled_tree_i(greeter, x, 1, 2).\ncalled_tree_i(greeter, x, 1000, 1).\ncalled_tree_i(greeter, x, 1, 9).\n";
			model["GXpPRO11.001"] = Names("helper", "mainproc", "forced");
			model["GXtPRO11.001"] = Names("cust");
			model["MM1.ari"] = "pgm_main_i(proc, 2, mainproc, [11, amainproc]).\n";
			foreach (string name in new[] { "helper", "amainproc", "mainproc", "cust_bc", "forced" })
				model[name + ".java"] = "class " + name + " {}";
			string dir = Fixture.Folder(model);

			string output;
			Assert.Equal(0, Fixture.Run("JavaBuilder.exe", dir, out output, "-f", "hello"));
			// Expected: amainproc, the name MM1.ari gives with mainproc, is built instead of
			// mainproc. cust from the GXt file comes out as cust_bc, and forced, although listed,
			// is not built.
			foreach (string name in new[] { "hello", "greeter", "helper", "amainproc", "cust_bc" })
				Assert.True(File.Exists(Path.Combine(dir, name + ".class")), name);
			Assert.False(File.Exists(Path.Combine(dir, "mainproc.class")));
			Assert.False(File.Exists(Path.Combine(dir, "forced.class")));
		}

		[Fact]
		public void FailingCompileFailsTheBuildAndKeepsTheMarker()
		{
			Dictionary<string, string> model = HelloModel(11);
			// An unclosed class in greeter fails the whole build: exit code 1, Build failed. on
			// the console, and hello's marker left in place.
			model["greeter.java"] = "public class greeter {";
			string dir = Fixture.Folder(model);

			string output;
			Assert.Equal(1, Fixture.Run("JavaBuilder.exe", dir, out output, "-f", "hello"));
			Assert.Contains("Build failed.", output);
			Assert.True(File.Exists(Path.Combine(dir, "compile/compile11_1_hello.gxc")));
		}
	}
}
