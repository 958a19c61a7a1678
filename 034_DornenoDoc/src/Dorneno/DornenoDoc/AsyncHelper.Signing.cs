using System;
using System.Threading.Tasks;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Runs asynchronous work from synchronous code.
	/// </summary>
	public static partial class AsyncHelper
	{
		/// <summary>
		/// Runs the task on the thread pool (so that no synchronisation context of the caller can
		/// dead-lock it) and waits for its result; its exception is thrown as it is.
		/// </summary>
		public static T RunSync<T>(Func<Task<T>> func)
		{
			return Task.Run(func).GetAwaiter().GetResult();
		}
	}
}
