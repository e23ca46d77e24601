namespace EldeRen.Builder
{
	/// <summary>
	/// Console trace switch; Exec.Main writes the same default as the number 1.
	/// </summary>
	public enum TraceConsole
	{
		On = 1
	}
}
