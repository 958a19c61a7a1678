namespace Dorneno.DornenoApp.Db
{
	/// <summary>
	/// Database index that a query is meant to use (a hint for SQL Server; MariaDB picks its own).
	/// </summary>
	public enum Index
	{
		Default = 0,
		PK,
		_EntryDateTime,
		ItemTextNumDate,
		ITEM_KEY,
		ITEM_PRIMARY_KEY,
		ITEM_PARENT_KEY,
		ITEM_CONTAINERITEMS,
		ITEMREL_KEY,
		ITEMREL_PARENT_KEY,
		ITEMREL_CHILD_KEY,
		ITEMREL_RELTYPE_KEY_CHILD_TYPE_ITEMREL_DELETED_CHILD_KEY,
		IDXDORNENOCACHEOUTDATEDDATE
	}

	/// <summary>
	/// Kind of database the App is connected to (DataConn.DbType).
	/// </summary>
	public enum DbProvider
	{
		SqlClient,
		AnsiSql,
		MySql
	}
}
