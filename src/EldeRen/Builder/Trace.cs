namespace EldeRen.Builder
{
	/// <summary>
	/// Monitor message levels; Exec.Main writes the same default as the number 3.
	/// </summary>
	public enum Trace
	{
		All = 3
	}
}
