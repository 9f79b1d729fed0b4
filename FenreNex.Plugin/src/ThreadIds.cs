/*
 * Fixed display names for the plugin's worker threads.
 */
namespace FenreNex.Plugin
{
	static class ThreadIds
	{
		public static string mainThread = "Main Thread";
		public static string svrThread = "Server Sync Thread";
		public static string scanThread = "Scanner Thread";
		public static string fbThread = "FB Sync Thread";
	}
}
