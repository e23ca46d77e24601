/*
 * Runs the C# builder end to end on small model folders that Model writes: one target, hello, that
 * names greeter in its state, compiled with mcs through Fixture.Call, which sets and then restores
 * the working folder, the console and the csc variable. Each test builds through RemotableBuilder,
 * AssemblyBuilder or a compiled driver program. It then checks the response file hello.rsp, the
 * outputs under bin and static, and the captured console text. Several tests build twice, changing
 * files in between, to check the rebuild and failure paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Resources;
using EldeRen.Builder;
using Xunit;

namespace GxBaseBuilder.Tests
{
	public class CSharpBuildTests
	{
		/// <summary>
		/// A generator 15 model folder with a library copy: hello (a proc) lists greeter in its
		/// state; both are plain classes of the namespace Demo.
		/// </summary>
		static string Model(string info, Dictionary<string, string> files = null)
		{
			// A test's own entries replace these by path, so a test can change one file and keep
			// the rest. bin/.keep makes Folder create the bin folder that the /out paths write
			// into.
			Dictionary<string, string> model = new Dictionary<string, string>
			{
				["bld15.info"] = "GeneratorNumber=15\nModelNumber=1\nStatePath=state/\nModelPath=./\nAppNamespace=Demo\nStaticPath=static/\n" + info,
				["library.bld"] = "/t:library\n",
				["state/state15_1_hello.ari"] = "current_obj_i(hello, proc, 5).\ncurrent_guid(6f9619ff-8b86-d011-b42d-00c04fc964ff).\nij_object_dependency(hello, [], [], [greeter], 5).\n",
				["hello.cs"] = "namespace Demo { public class hello { } }",
				["greeter.cs"] = "namespace Demo { public class greeter { } }",
				["bin/.keep"] = "",
			};
			string dir = Fixture.Folder(model, files);
			// The response files name /r:GxBaseBuilder.dll relative to the model folder, and so
			// does the driver compile in BuildDriverCompilesItsLists, so the library beside the
			// tests is copied in.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GxBaseBuilder.dll"), Path.Combine(dir, "GxBaseBuilder.dll"));
			return dir;
		}

		static bool Build(string dir, out string output)
		{
			// Builds target hello as a dll inside dir. The bool tells whether the build succeeded,
			// and output holds everything written to the console.
			return Fixture.Call(dir, () => new RemotableBuilder().Build("bld15.info", "hello", "dll", 3), out output);
		}

		[Fact]
		public void RemotableBuilderCompilesTheTarget()
		{
			string dir = Model("");
			string output;
			// The captured output is the assertion message, so a failure shows the builder's own
			// report.
			Assert.True(Build(dir, out output), output);
			// In a normal build the response file holds library.bld's lines, then the builder
			// reference, then the /out path bin/<target>.<type>, and then only the target's own
			// source. greeter.cs, although hello's state names it, is left out here; prototype
			// mode below adds it.
			Assert.Equal(new[] { "/t:library", "/r:GxBaseBuilder.dll", "/out:bin/hello.dll", "hello.cs" }, File.ReadAllLines(Path.Combine(dir, "hello.rsp")));
			Assert.True(File.Exists(Path.Combine(dir, "bin/hello.dll")));
		}

		[Fact]
		public void PrototypeCompilesReferencedSourcesAndCopiesStaticFiles()
		{
			// WebStaticFiles names style.css, which the build is expected to copy into StaticPath,
			// static/.
			string dir = Model("BuildType=prototype\nWebStaticFiles=style.css\n", new Dictionary<string, string> { ["style.css"] = "x" });
			string output;
			Assert.True(Build(dir, out output), output);
			Assert.Contains("greeter.cs", File.ReadAllLines(Path.Combine(dir, "hello.rsp")));
			Assert.True(File.Exists(Path.Combine(dir, "static/style.css")));
		}

		[Fact]
		public void FailingCompileIsReported()
		{
			// The unclosed brace makes mcs fail, the build returns false and reports the step as
			// failed. The same folder with a good hello.cs must then build, so a failure leaves
			// nothing that blocks the next attempt.
			string dir = Model("", new Dictionary<string, string> { ["hello.cs"] = "class hello {" });
			string output;
			Assert.False(Build(dir, out output));
			Assert.Contains("Compiling hello...failed", output);
			File.WriteAllText(Path.Combine(dir, "hello.cs"), "namespace Demo { public class hello { } }");
			Assert.True(Build(dir, out output), output);
		}

		[Fact]
		public void BuildFromXmlBuildsTheDescribedObject()
		{
			// The XML gives hello's name, its target type and one InnerRef reference to greeter.
			// hello.cs declares a greeter field, so the compile succeeds only if that reference
			// reaches the compilation.
			string dir = Model("", new Dictionary<string, string>
			{
				["hello.xml"] = "<ObjectBuildDescription xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:type=\"CSharpObjectBuildDescription\">" +
					"<FullName>hello</FullName><TargetType>dll</TargetType>" +
					"<References><ObjectReference><Reference>greeter</Reference><Type>InnerRef</Type></ObjectReference></References></ObjectBuildDescription>",
				["hello.cs"] = "namespace Demo { public class hello { greeter g; } }",
			});
			string output;
			Assert.True(Fixture.Call(dir, () => new RemotableBuilder().BuildFromXml("bld15.info", "hello.xml", 3), out output), output);
			Assert.Contains("/out:bin/hello.dll", File.ReadAllLines(Path.Combine(dir, "hello.rsp")));
			Assert.True(File.Exists(Path.Combine(dir, "bin/hello.dll")));
		}

		[Fact]
		public void BuildModeCompilesACallFactory()
		{
			// The spaces around Build are kept in the info line, so a pass shows that the value is
			// matched despite them.
			string dir = Model("BuildType= Build \n", new Dictionary<string, string>
			{
				["library.bld"] = "/t:library\n/r:EldeRen.Runtime.dll\n/r:System.Runtime.Remoting.dll\n",
				["state/state15_1_hello.ari"] = "current_obj_i(hello, proc, 5).\nobj_parms_i(['int a', 'string b', 'short c'], [[a, in], [b, out], [c, inout]]).\nij_object_dependency(hello, [], [], [greeter, page], 5).\n",
				["state/state15_1_page.ari"] = "current_obj_i(page, web, 7).\n",
				["page.cs"] = "namespace Demo { public class page { } }",
				["page.js"] = "",
			});
			string output;
			// The generated factory uses IGxContext and ClassLoader from EldeRen.Runtime.dll,
			// which library.bld references, so that library is first compiled from
			// EldeRenRuntime.cs into the model folder.
			Assert.Equal(0, Fixture.Exec("mcs", "-t:library -out:EldeRen.Runtime.dll \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EldeRenRuntime.cs") + "\"", dir, out output));

			Assert.True(Build(dir, out output), output);
			string factory = Fixture.Text(dir, "hello_CallFactory.cs");
			Assert.Contains("CompileAndExecute_hello( IGxContext context, string methodName ,  int a, out string b, ref short c )", factory);
			Assert.Contains("CompileAndExecute_greeter( IGxContext context, string methodName  )", factory);
			Assert.Contains("Compile_page( IGxContext context)", factory);
			Assert.Contains("static void configure()", factory);
			// The factory source is written as hello_CallFactory.cs and is compiled together with
			// hello.
			Assert.Contains("hello_CallFactory.cs", File.ReadAllLines(Path.Combine(dir, "hello.rsp")));
			Assert.True(File.Exists(Path.Combine(dir, "bin/hello.dll")));
		}

		[Fact]
		public void BuildAllBuildsEveryNamedObject()
		{
			// Two 660-character records, each a name after three spaces, make up the object-name
			// file whose names BuildAll is expected to build.
			string dir = Model("", new Dictionary<string, string> { ["GXpPRO15.001"] = ("   hello").PadRight(660) + ("   greeter").PadRight(660) });
			string output;
			Assert.True(Fixture.Call(dir, () =>
			{
				AssemblyBuilder builder = new AssemblyBuilder(new ListDictionary(), "bld15.info", 0, false);
				// The non-short-circuit & calls EndBuildService even when BuildAll returns false;
				// with && a failed build would skip it.
				return builder.BuildAll("dll") & builder.EndBuildService();
			}, out output), output);
			Assert.True(File.Exists(Path.Combine(dir, "bin/hello.dll")));
			Assert.True(File.Exists(Path.Combine(dir, "bin/greeter.dll")));
		}

		/// <summary>
		/// The build program derives from GxBaseBuilder and returns three lists: a message file
		/// mapped to a resource assembly, a response file mapped to the common assembly, and the
		/// runtime target hello. The output folder name "messages files" contains a space, which
		/// the resource build has to survive.
		/// </summary>
		const string Driver = @"using EldeRen.Builder;

public class bldDemo : GxBaseBuilder
{
	public static int Main(string[] args)
	{
		bldDemo builder = new bldDemo();
		builder.SetMainSourceFile(""bldDemo.cs"");
		builder.LoadVariables(args);
		return builder.CompileAll();
	}

	public override ItemCollection GetResBuildList()
	{
		ItemCollection items = new ItemCollection();
		items.Add(""bin/messages files/messages.eng.dll"", ""messages.eng.txt"");
		return items;
	}

	public override ItemCollection GetBuildList()
	{
		ItemCollection items = new ItemCollection();
		items.Add(""bin/Demo.Common.dll"", ""Demo.Common.rsp"");
		return items;
	}

	public override TargetCollection GetRuntimeBuildList()
	{
		TargetCollection targets = new TargetCollection();
		targets.Add(""hello"", ""dll"");
		return targets;
	}
}
";

		[Fact]
		public void BuildDriverCompilesItsLists()
		{
			// messages.eng.txt holds a comment line, a blank line and two entries. ResourceBuilder
			// splits each line at its first '=', so equation=a\=b gives the name equation and the
			// raw value a\=b, which unescape turns into a=b. Likewise Hello\nWorld becomes Hello,
			// a new line, then World.
			string dir = Model("", new Dictionary<string, string>
			{
				["bldDemo.cs"] = Driver,
				["messages.eng.txt"] = "; messages\n\ngreeting=Hello\\nWorld\nequation=a\\=b\n",
				["Demo.Common.rsp"] = "/t:library\n/out:bin/Demo.Common.dll\ncommon.cs\n",
				["common.cs"] = "namespace Demo { public class common { } }",
			});
			string output, common = Path.Combine(dir, "bin/Demo.Common.dll");
			// The driver is compiled against the copied GxBaseBuilder.dll, then run under mono
			// with csc=mcs passed as a command-line argument rather than through the environment.
			Assert.Equal(0, Fixture.Exec("mcs", "-nowarn:618 -r:GxBaseBuilder.dll bldDemo.cs", dir, out output));

			Assert.Equal(0, Fixture.Exec("mono", "bldDemo.exe csc=mcs", dir, out output));
			// The resource assembly must carry the resources under the base name messages.eng,
			// which is the message file's name without .txt.
			ResourceManager messages = new ResourceManager("messages.eng", Assembly.LoadFrom(Path.Combine(dir, "bin/messages files/messages.eng.dll")));
			Assert.Equal("Hello\nWorld", messages.GetString("greeting"));
			Assert.Equal("a=b", messages.GetString("equation"));
			Assert.True(File.Exists(common));
			Assert.True(File.Exists(Path.Combine(dir, "bin/hello.dll")));

			// common.cs is rewritten so that it cannot compile and is now newer than
			// Demo.Common.dll. The run must still succeed and leave the dll's write time
			// unchanged.
			DateTime built = File.GetLastWriteTime(common);
			File.WriteAllText(Path.Combine(dir, "common.cs"), "class common {");
			Assert.Equal(0, Fixture.Exec("mono", "bldDemo.exe csc=mcs", dir, out output));
			Assert.Equal(built, File.GetLastWriteTime(common));

			// With the dll gone, the broken source has to be compiled, and the driver's exit code
			// is expected to be 255.
			File.Delete(common);
			Assert.Equal(255, Fixture.Exec("mono", "bldDemo.exe csc=mcs", dir, out output));
		}

		[Fact]
		public void UpToDateTargetsAreNotRebuilt()
		{
			string dir = Model("BuildType=prototype\n");
			string output;
			Assert.True(Build(dir, out output), output);
			// A second prototype build with nothing changed must print no Compiling line.
			Assert.True(Build(dir, out output), output);
			Assert.DoesNotContain("Compiling", output);

			// Moving greeter.cs a minute into the future makes one of hello's prototype sources
			// newer than its output, so hello must be compiled again.
			File.SetLastWriteTime(Path.Combine(dir, "greeter.cs"), DateTime.Now.AddMinutes(1));
			Assert.True(Build(dir, out output), output);
			Assert.Contains("Compiling hello...success", output);
		}

		[Fact]
		public void MainAndWebObjectsAreTargets()
		{
			// MM1.ari lists amain and cust_bc in pgm_main_i lines, but only amain's state has
			// ij_main_object, and page is a web object. exe.bld supplies the options for exe
			// targets.
			string dir = Model("BuildType=prototype\n", new Dictionary<string, string>
			{
				["exe.bld"] = "/t:exe\n",
				["MM1.ari"] = "pgm_main_i(proc, 8, amain, [15, amain]).\npgm_main_i(proc, 9, cust_bc, [15, cust_bc]).\n",
				["state/state15_1_hello.ari"] = "current_obj_i(hello, proc, 5).\nij_object_dependency(hello, [], [], [amain, cust_bc, page], 5).\n",
				["state/state15_1_amain.ari"] = "current_obj_i(amain, proc, 8).\nij_main_object(amain, x, x, x, CLINE).\n",
				["state/state15_1_cust_bc.ari"] = "current_obj_i(cust_bc, proc, 9).\n",
				["state/state15_1_page.ari"] = "current_obj_i(page, web, 7).\n",
				["amain.cs"] = "namespace Demo { public class amain { static void Main() { } } }",
				["main.cs"] = "namespace Demo { public class mainstub { } }",
				["cust_bc.cs"] = "namespace Demo { public class cust_bc { } }",
				["page.cs"] = "namespace Demo { public class page { } }",
				["page.js"] = "",
			});
			string output;
			Assert.True(Build(dir, out output), output);
			// Expected split: main.cs and cust_bc.cs are compiled into hello. amain becomes its
			// own bin/amain.exe, and page its own bin/page.dll with page.js copied to static.
			// cust_bc gets no assembly of its own.
			string[] rsp = File.ReadAllLines(Path.Combine(dir, "hello.rsp"));
			Assert.Contains("main.cs", rsp);
			Assert.Contains("cust_bc.cs", rsp);
			Assert.DoesNotContain("amain.cs", rsp);
			Assert.DoesNotContain("page.cs", rsp);
			Assert.True(File.Exists(Path.Combine(dir, "bin/amain.exe")));
			Assert.True(File.Exists(Path.Combine(dir, "bin/page.dll")));
			Assert.False(File.Exists(Path.Combine(dir, "bin/cust_bc.dll")));
			Assert.True(File.Exists(Path.Combine(dir, "static/page.js")));

			// When a referenced object's source is missing, the build fails and the output names
			// the missing file.
			File.Delete(Path.Combine(dir, "page.cs"));
			Assert.False(Build(dir, out output), output);
			Assert.Contains("page.cs is unavailable", output);
		}

		[Fact]
		public void DescriptionLoadsStateWithoutAMonitor()
		{
			// hello's state has a parameter list that starts with an IGxContext, plus a
			// called_tree_i line. bad's ij_object_dependency has one argument, where the other
			// models give five.
			string dir = Model("", new Dictionary<string, string>
			{
				["state/state15_1_hello.ari"] = "current_obj_i(hello, proc, 5).\nobj_parms_i(['IGxContext context', 'int a'], [[context, in], [a, in]]).\ncalled_tree_i(hello, x, 1, 9).\n",
				["state/state15_1_bad.ari"] = "current_obj_i(bad, proc, 6).\nij_object_dependency(bad).\n",
			});
			string output;
			Assert.True(Fixture.Call(dir, () =>
			{
				// Only a platform builder taken from an AssemblyBuilder is set up here, with no
				// monitor. The 1 and 15 passed to the stores match ModelNumber and GeneratorNumber
				// in bld15.info.
				PlatformBuilder platform = new AssemblyBuilder(new ListDictionary(), "bld15.info", 0, false).GetPlatformBuilder();
				CSharpObjectBuildDescription hello = new CSharpObjectBuildDescription(), bad = new CSharpObjectBuildDescription();
				hello.LoadPlatformInfo(platform, ObjectReferenceType.InnerRef);
				bad.LoadPlatformInfo(platform, ObjectReferenceType.InnerRef);
				ObjectNamesStore names = new ObjectNamesStore(1, 15);
				MainInfoStore mains = new MainInfoStore(1, "./", 15);
				// Load must accept hello and reject bad, and the rejection is reported on the
				// console as Could not process bad.
				return hello.Load("hello", "state/state15_1_hello.ari", names, mains, BuildType.Normal, true, "static/")
					&& !bad.Load("bad", "state/state15_1_bad.ari", names, mains, BuildType.Normal, true, "static/");
			}, out output), output);
			Assert.Contains("Could not process bad", output);
		}
	}
}
