namespace OpenPop.Mime	{
	/// <summary>
	/// Default logger that discards all messages.
	/// </summary>
	public static class DefaultLogger {

		internal static void LogError(string message)
		{
		}
		
		/// <summary>
		/// Both log levels are dropped alike, and nothing is kept or forwarded.
		/// </summary>
		internal static void LogDebug(string message)
		{
		}
	}
}
