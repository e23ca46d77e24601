/*
 * Internal enum of three members with explicit, non-contiguous values.
 */
namespace EldeRen.Builder
{
	internal enum Generators
	{
		JAVA = 12,
		CSHARP = 15,
		NETCORE = 41,
	}
}
