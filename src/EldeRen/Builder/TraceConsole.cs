namespace EldeRen.Builder
{
	/// <summary>
	/// Console trace switch; On is the default of Exec.Main and ExecAndroid.Main.
	/// </summary>
	public enum TraceConsole
	{
		On = 1
	}
}
