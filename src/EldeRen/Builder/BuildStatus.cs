/*
 * Enumerates four build status values, numbered zero through three.
 */
namespace EldeRen.Builder
{
	public enum BuildStatus
	{
		UpToDate,
		Required,
		ReferenceRequired,
		SourceUnavailable
	}
}
