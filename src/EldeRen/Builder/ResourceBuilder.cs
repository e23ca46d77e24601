using System.IO;
using System.Resources;
using System.Text;

namespace EldeRen.Builder
{
	/// <summary>
	/// Turns a text message file of "name=value" lines into a binary .resources file that csc can
	/// embed with /res:.
	/// </summary>
	public class ResourceBuilder
	{
		/// <summary>
		/// Each line is split at its first "="; blank lines and lines starting with ";" or "#" are
		/// skipped. In a value "\n" is a new line, "\t" a tab, and a backslash before any other
		/// character keeps that character. Returns the target file name.
		/// </summary>
		public static string Build(string source, string target)
		{
			using (ResourceWriter writer = new ResourceWriter(target))
			{
				foreach (string line in File.ReadAllLines(source))
				{
					int i = line.IndexOf('=');
					if (line.Trim().Length == 0 || line.StartsWith(";") || line.StartsWith("#") || i < 0)
						continue;
					writer.AddResource(line.Substring(0, i), unescape(line.Substring(i + 1)));
				}
			}
			return target;
		}

		private static string unescape(string value)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				if (c == '\\' && i + 1 < value.Length)
				{
					c = value[++i];
					if (c == 'n')
						c = '\n';
					else if (c == 't')
						c = '\t';
				}
				sb.Append(c);
			}
			return sb.ToString();
		}
	}
}
