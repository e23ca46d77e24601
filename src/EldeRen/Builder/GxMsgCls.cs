namespace EldeRen.Builder
{
	/// <summary>
	/// Message level, phase and priority used when reporting copies to the monitor. The phase and
	/// priority go in as indentation steps, so 0 leaves the indentation as it is.
	/// </summary>
	public class GxMsgCls
	{
		public const int GxMsg_Info = 2;

		public enum msgPhase
		{
			Make
		}

		public static class msgPriority
		{
			public const int Low = 0;
		}
	}
}
