/*
 * Exercises CsprojBuilder, which writes MSBuild project files. The model lives in a web folder,
 * and the projects go to a build folder beside it, one subfolder per project. Tests fill
 * CSProj.template's placeholders and check the projects written for each target, for the common
 * assembly described by Demo.Common.bld, and for developermenu, reorganization and a service
 * group. The static CompileWithMSBuild and properties, which BuildCsProj sets, are reset after
 * each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EldeRen.Builder;
using Xunit;

namespace GxBaseBuilder.Tests
{
	public class CsprojBuilderTests
	{
		/// <summary>
		/// A model folder "web" beside the "build" folder that the project files go to: hello
		/// and greeter, a project template that shows each placeholder, and the common sources.
		/// </summary>
		static string Model(Dictionary<string, string> files = null)
		{
			// The template prints each placeholder in a marked spot, so tests can find what
			// replaced {Guid}, {OutputType}, {AssemblyName}, {CompileItems}, {ProjectReference},
			// {ExternalReference} and {MSBuildImport}. library.bld has one bare assembly name, and
			// Demo.Common.bld has one source and two /r: entries, one of them with a folder.
			Dictionary<string, string> model = new Dictionary<string, string>
			{
				["web/bld15.info"] = "GeneratorNumber=15\nModelNumber=1\nStatePath=state/\nModelPath=./\nAppNamespace=Demo\nStaticPath=static/\n",
				["web/state/state15_1_hello.ari"] = "current_obj_i(hello, proc, 5).\ncurrent_guid(6f9619ff-8b86-d011-b42d-00c04fc964ff).\n",
				["web/hello.cs"] = "",
				["web/greeter.cs"] = "",
				["web/CSProj.template"] = "<Project Guid=\"{Guid}\" Type=\"{OutputType}\" Name=\"{AssemblyName}\">\n{CompileItems}{ProjectReference}{ExternalReference}{MSBuildImport}</Project>\n",
				["web/library.bld"] = "/t:library\nSystem.Data.dll\n",
				["web/Demo.Common.bld"] = "common.cs\n/r:lib/Extra.dll\n/r:Bare.dll\n",
			};
			return Fixture.Folder(model, files);
		}

		/// <summary>Calls BuildCsProj from dir/web and puts back the process-wide state it sets.</summary>
		static int BuildCsProj(string dir, out string output, Dictionary<string, string> properties, params string[] names)
		{
			TargetCollection targets = new TargetCollection();
			foreach (string name in names)
				targets.Add(name, "dll");
			try
			{
				// Runs in dir/web, where bld15.info and the templates are. The int result is the
				// exit code, which the tests compare with 0 or 1.
				return Fixture.Call(Path.Combine(dir, "web"), () => CsprojBuilder.BuildCsProj(targets, 15, properties, 1), out output);
			}
			finally
			{
				// The reset is in finally so that a throwing call does not leave MSBuild mode or
				// properties set for the next test in this process.
				EldeRen.Builder.GxBaseBuilder.CompileWithMSBuild = false;
				EldeRen.Builder.GxBaseBuilder.properties = null;
			}
		}

		[Fact]
		public void WritesProjectsOfTargetsAndCommonAssembly()
		{
			string dir = Model();
			string output;
			Assert.Equal(0, BuildCsProj(dir, out output, new Dictionary<string, string>(), "hello", "greeter"));

			string hello = Fixture.Text(dir, "build/hello/hello.csproj");
			// The project GUID is the current_guid from hello's state, wrapped in braces, and a
			// dll target gives Type Library.
			Assert.Contains("<Project Guid=\"{6f9619ff-8b86-d011-b42d-00c04fc964ff}\" Type=\"Library\" Name=\"hello\">", hello);
			Assert.Contains("<Compile Include = \"$(WebDirectory)\\hello.cs\" />", hello);
			Assert.Contains("<ProjectReference Include=\"./../Demo.Common/Demo.Common.csproj\" />", hello);
			// The bare line System.Data.dll in library.bld is expected to become a Reference.
			Assert.Contains("<Reference Include=\"System.Data.dll\"", hello);
			Assert.Contains("Name=\"greeter\"", Fixture.Text(dir, "build/greeter/greeter.csproj"));
			string common = Fixture.Text(dir, "build/Demo.Common/Demo.Common.csproj");
			Assert.Contains("<Compile Include = \"$(WebDirectory)\\common.cs\" />", common);
			// /r:lib/Extra.dll is expected as Extra.dll with the folder dropped, and /r:Bare.dll
			// as Bare.dll.
			Assert.Contains("<Reference Include=\"Extra.dll\"", common);
			Assert.Contains("<Reference Include=\"Bare.dll\"", common);
			// The import points back into the web folder, two levels up from build/Demo.Common,
			// and applies only if that targets file exists.
			Assert.Contains("<Import Project=\"..\\..\\web\\Demo.Common.sdts.targets\" Condition=\"Exists('..\\..\\web\\Demo.Common.sdts.targets')\"/>", common);

			// Both projects are backdated by an hour. An identical second run must leave them at
			// that time, so projects are not written again on such a run.
			DateTime old = DateTime.Now.AddHours(-1);
			File.SetLastWriteTime(Path.Combine(dir, "build/hello/hello.csproj"), old);
			File.SetLastWriteTime(Path.Combine(dir, "build/Demo.Common/Demo.Common.csproj"), old);
			Assert.Equal(0, BuildCsProj(dir, out output, new Dictionary<string, string>(), "hello", "greeter"));
			Assert.Equal(old, File.GetLastWriteTime(Path.Combine(dir, "build/hello/hello.csproj")));
			Assert.Equal(old, File.GetLastWriteTime(Path.Combine(dir, "build/Demo.Common/Demo.Common.csproj")));
		}

		[Fact]
		public void XmlDescriptionWritesTheProjectsOfItsTargetsInMSBuildMode()
		{
			string dir = Model(new Dictionary<string, string>
			{
				["web/hello.xml"] = "<ObjectBuildDescription xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:type=\"CSharpObjectBuildDescription\">" +
					"<FullName>hello</FullName><TargetType>dll</TargetType><References><ObjectReference><Reference>page</Reference><Type>InnerRef</Type></ObjectReference></References></ObjectBuildDescription>",
				["web/state/state15_1_page.ari"] = "current_obj_i(page, web, 7).\n",
				["web/page.cs"] = "",
				["web/page.js"] = "",
			});
			string output;
			// With the static CompileWithMSBuild on, BuildFromXml is expected to write the
			// projects of hello and of its InnerRef page. The flag is reset in finally because it
			// outlives the test.
			EldeRen.Builder.GxBaseBuilder.CompileWithMSBuild = true;
			try
			{
				Assert.True(Fixture.Call(Path.Combine(dir, "web"), () => new RemotableBuilder().BuildFromXml("bld15.info", "hello.xml", 3), out output), output);
			}
			finally
			{
				EldeRen.Builder.GxBaseBuilder.CompileWithMSBuild = false;
			}
			Assert.True(File.Exists(Path.Combine(dir, "build/hello/hello.csproj")));
			Assert.True(File.Exists(Path.Combine(dir, "build/page/page.csproj")));
		}

		[Fact]
		public void DeveloperMenuReferencesTheObjectsOfItsList()
		{
			string dir = Model();
			string output;
			// developermenu needs developermenu.bld. Without that file, the call returns 1 and
			// names the file; with no target at all, it returns 1 and reports main_target is
			// empty.
			Assert.Equal(1, BuildCsProj(dir, out output, null, "developermenu"));
			Assert.Contains("developermenu.bld", output);
			Assert.Equal(1, BuildCsProj(dir, out output, null));
			Assert.Contains("main_target is empty", output);

			// The list names hello and greeter. Each becomes a ProjectReference of the menu, and
			// each gets a project of its own.
			File.WriteAllText(Path.Combine(dir, "web/developermenu.bld"), "hello\ngreeter\n");
			Assert.Equal(0, BuildCsProj(dir, out output, null, "developermenu"));
			string menu = Fixture.Text(dir, "build/developermenu/developermenu.csproj");
			Assert.Contains("<ProjectReference Include=\"./../hello/hello.csproj\" />", menu);
			Assert.Contains("<ProjectReference Include=\"./../greeter/greeter.csproj\" />", menu);
			Assert.True(File.Exists(Path.Combine(dir, "build/hello/hello.csproj")));
		}

		[Fact]
		public void ReorganizationWritesItsProjectFromItsList()
		{
			string dir = Model(new Dictionary<string, string> { ["web/Reorganization.bld"] = "reorg.cs\n" });
			string output;
			// The target is given in lower case, but the project is written as
			// Reorganization/Reorganization.csproj, with its sources taken from
			// Reorganization.bld.
			Assert.Equal(0, BuildCsProj(dir, out output, null, "reorganization"));
			Assert.Contains("<Compile Include = \"$(WebDirectory)\\reorg.cs\" />", Fixture.Text(dir, "build/Reorganization/Reorganization.csproj"));
		}

		[Fact]
		public void ServiceGroupAlsoWritesItsGrpcProjectAndSettings()
		{
			string dir = Model(new Dictionary<string, string>
			{
				["web/state/state15_1_api.ari"] = "current_obj_i(api, svcgrp, 12).\n",
				["web/api.cs"] = "",
				["web/CsSvc.template"] = "<Service>{CompileItems}</Service>",
				["web/launch.template"] = "launch {ServiceName}",
				["web/appsettings.template"] = "settings {ServiceName}",
				["web/appdev.template"] = "development {ServiceName}",
			});
			string output;
			// api is a svcgrp object and Generator is NETCORE. The test expects a second project,
			// api_grpc, that compiles generated service and startup sources, and each settings
			// template written out with {ServiceName} replaced by api_grpc.
			Assert.Equal(0, BuildCsProj(dir, out output, new Dictionary<string, string> { ["Generator"] = "NETCORE" }, "api"));
			string grpc = Fixture.Text(dir, "build/api_grpc/api_grpc.csproj");
			Assert.Contains("api_grpc_service.cs", grpc);
			Assert.Contains("api_startup.cs", grpc);
			Assert.Equal("launch api_grpc", Fixture.Text(dir, "build/api_grpc/Properties/launchsettings.json"));
			Assert.Equal("settings api_grpc", Fixture.Text(dir, "build/api_grpc/appsettings.json"));
			Assert.Equal("development api_grpc", Fixture.Text(dir, "build/api_grpc/appsettings.Development.json"));
		}
	}
}
