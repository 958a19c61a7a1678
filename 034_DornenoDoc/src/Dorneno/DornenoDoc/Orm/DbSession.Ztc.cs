namespace Dorneno.DornenoDoc.Orm
{
	/// <summary>
	/// Settings of the core's database sessions.
	/// </summary>
	public static class DbSession
	{
		/// <summary>
		/// Write the SQL of the sessions to the console. Off by default (031 turns it off); this
		/// core's DataConn traces only failing SQL.
		/// </summary>
		public static bool LogSqlInConsole { get; set; } = false;
	}
}
