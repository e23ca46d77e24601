namespace EldeRen.Builder
{
	/// <summary>
	/// Monitor message levels; All is the default trace level of Exec.Main and ExecAndroid.Main.
	/// </summary>
	public enum Trace
	{
		All = 3
	}
}
