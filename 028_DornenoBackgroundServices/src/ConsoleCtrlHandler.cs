/*
 * Declares the Windows console control event codes, the callback signature, and the Kernel32
 * import that adds or removes such a callback.
 */
namespace Dorneno.BackgroundServices
{
	internal class ConsoleCtrlHandler
	{
		public enum CtrlTypes
		{
			CTRL_C_EVENT = 0,
			CTRL_BREAK_EVENT = 1,
			CTRL_CLOSE_EVENT = 2,
			CTRL_LOGOFF_EVENT = 5,
			CTRL_SHUTDOWN_EVENT = 6
		}
		public delegate bool HandlerRoutine(CtrlTypes CtrlType);

		[System.Runtime.InteropServices.DllImport("Kernel32")]
		public static extern bool SetConsoleCtrlHandler(HandlerRoutine Handler, bool Add);
	}
}
