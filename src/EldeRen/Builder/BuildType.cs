/*
 * Four build kinds, implicitly numbered zero to three; Prototype is default.
 */
namespace EldeRen.Builder
{
	public enum BuildType
	{
		Prototype,
		ForceTreeInclusion,
		Normal,
		Build
	}
}
