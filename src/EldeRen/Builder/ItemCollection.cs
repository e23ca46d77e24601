/*
 * Typed ArrayList wrappers for the build lists: ItemCollection holds target/source pairs and
 * TargetCollection holds name/type targets for AssemblyBuilder. The new Add overloads hide
 * ArrayList.Add only when called through the derived type.
 */
using System.Collections;

namespace EldeRen.Builder
{
	/// <summary>
	/// List of target/source pairs.
	/// </summary>
	public class ItemCollection : ArrayList
	{
		/// <summary>
		/// The target comes first and the source second, the reverse of the field order in
		/// ItemToBuild.
		/// </summary>
		public new void Add(string target, string source)
		{
			base.Add(new ItemToBuild(target, source));
		}

	}
	public class ItemToBuild
	{
		public string source;
		public string target;
		public ItemToBuild(string target, string source)
		{
			this.source = source;
			this.target = target;
		}
	}
	public class TargetCollection : ArrayList
	{
		/// <summary>
		/// CsprojBuilder passes "dll" as the type for targets read from the developer-menu list.
		/// </summary>
		public new void Add(string name, string type)
		{
			base.Add(new TargetToBuild(name, type));
		}
	}
	public class TargetToBuild
	{
		public string name;
		public string type;
		public TargetToBuild(string n, string t)
		{
			name = n;
			type = t;
		}
	}
}
