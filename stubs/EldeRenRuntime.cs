// Stand-in for the generated application's runtime library, which cannot be had here. It holds
// what the call factory written in Build mode (CSharpObjectBuildDescription.buildCallFactory)
// imports and calls: the namespaces of its using lines, IGxContext and ClassLoader.Execute.
// Compile it to a library (mcs -t:library -out:EldeRen.Runtime.dll stubs/EldeRenRuntime.cs) and
// list it with System.Runtime.Remoting.dll in library.bld.
using System;
using System.Reflection;

namespace EldeRen.Application
{
	/// <summary>
	/// The context that the factory hands to each object it creates.
	/// </summary>
	public interface IGxContext
	{
	}
}

namespace EldeRen.Utils
{
	public static class ClassLoader
	{
		/// <summary>
		/// Loads the assembly, creates the class with the constructor arguments and calls the
		/// method; out and ref values come back in parameters.
		/// </summary>
		public static void Execute(string assemblyName, string className, object[] constructorArguments, string methodName, object[] parameters)
		{
			Type type = Assembly.Load(assemblyName).GetType(className, true);
			object instance = Activator.CreateInstance(type, constructorArguments);
			type.GetMethod(methodName).Invoke(instance, parameters);
		}
	}
}

// The factory imports these namespaces but uses nothing from them; a namespace exists only with a
// type in it.
namespace EldeRen.Metadata { internal class NamespaceMarker { } }
namespace EldeRen.Http.Client { internal class NamespaceMarker { } }
namespace EldeRen.Http.Server { internal class NamespaceMarker { } }
namespace EldeRen.Data.ADO { internal class NamespaceMarker { } }
namespace EldeRen.XML { internal class NamespaceMarker { } }
