/*
 * Keeps an item's content in the table DBFILESTORAGE and reads it back as representation objects.
 * DbFileStorageDFile writes the FILE row, DbFileStorageScan adds the PDF and the scan pages, and
 * both hand out DbFileStorageFileRepresentation objects that each hold one queried row. No row is
 * removed: deletion stamps DELETED, and every read skips stamped rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDBFileStorage.Interfaces;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoDBFileStorage
{
	/// <summary>
	/// Database file storage in its plainest form: the table DBFILESTORAGE holds one row per
	/// stored form of an item (REPRESENTATION FILE, PDF or SCANPAGE) with its bytes; a deleted
	/// form is stamped in DELETED.
	/// </summary>
	public class DbFileStorageDFile : IDbFileStorageDFile
	{
		internal const string FILE = "FILE";
		protected App m_App;
		protected string m_sItemKey;

		public DbFileStorageDFile(App app, string sItemKey)
		{
			m_App = app;
			m_sItemKey = sItemKey ?? string.Empty;
		}

		/// <summary>
		/// Stores the bytes as the item's file, replacing an earlier one.
		/// </summary>
		public bool Store(byte[] bData)
		{
			// Stamps every live row of the item, of any representation, so after the insert the
			// new FILE row is the only live one.
			DeleteEntity();
			// bData must not be null, as its Length is read; true only when exactly one row went
			// in.
			return m_App.DataConn.SqlParamExec("INSERT INTO DBFILESTORAGE (FILE_KEY, ITEM_KEY, REPRESENTATION, PAGE_NO, FILE_DATA, FILE_SIZE, CREATED) VALUES (@p0, @p1, @p2, 0, @p3, @p4, @p5)",
				DornenoGlobal.DornenoGetUID(), m_sItemKey, FILE, bData, (long)bData.Length, DateTime.Now) == 1;
		}

		public bool Exists
		{
			// Queries the newest live FILE row on each read, so the answer follows later stores
			// and deletes.
			get { return new DbFileStorageFileRepresentation(m_App, m_sItemKey, FILE).Exists; }
		}

		public bool DeleteEntity()
		{
			// True also when no row was live, since zero updated rows still counts as success.
			return m_App.DataConn.SqlParamExec("UPDATE DBFILESTORAGE SET DELETED = @p1 WHERE ITEM_KEY = @p0 AND DELETED IS NULL", m_sItemKey, DateTime.Now) >= 0;
		}
	}

	public class DbFileStorageScan : DbFileStorageDFile, IDbFileStorageScan
	{
		public DbFileStorageScan(App app, string sItemKey) : base(app, sItemKey)
		{
		}

		public IDbFileStorageFileRepresentation PDF
		{
			get { return new DbFileStorageFileRepresentation(m_App, m_sItemKey, "PDF"); }
		}

		public IList<IDbFileStorageFileRepresentation> ScanPages
		{
			get
			{
				List<IDbFileStorageFileRepresentation> lstPages = new List<IDbFileStorageFileRepresentation>();
				DataTable dt = m_App.DataConn.SqlParamQuery("SELECT FILE_KEY, FILE_SIZE, CREATED FROM DBFILESTORAGE WHERE ITEM_KEY = @p0 AND REPRESENTATION = 'SCANPAGE' AND DELETED IS NULL ORDER BY PAGE_NO", m_sItemKey);
				foreach (DataRow dr in dt.Rows)
					lstPages.Add(new DbFileStorageFileRepresentation(dr));
				return lstPages;
			}
		}
	}

	public class DbFileStorageFileRepresentation : IDbFileStorageFileRepresentation, IDbFileStorageDBinary
	{
		private DataRow m_dr = null;

		internal DbFileStorageFileRepresentation(App app, string sItemKey, string sRepresentation)
		{
			// Of several live rows of that representation the newest by CREATED wins; with none,
			// m_dr stays null and Exists is false.
			DataTable dt = app.DataConn.SqlParamQuery("SELECT FILE_KEY, FILE_SIZE, CREATED FROM DBFILESTORAGE WHERE ITEM_KEY = @p0 AND REPRESENTATION = @p1 AND DELETED IS NULL ORDER BY CREATED DESC LIMIT 1", sItemKey, sRepresentation);
			if (dt.Rows.Count > 0)
				m_dr = dt.Rows[0];
		}

		internal DbFileStorageFileRepresentation(DataRow dr)
		{
			m_dr = dr;
		}

		public bool Exists
		{
			get { return m_dr != null; }
		}

		public IDbFileStorageDBinary DBinary
		{
			// One object serves both interfaces, so the binary reports on the same row.
			get { return this; }
		}

		public DateTime CreationDate
		{
			get { return (m_dr != null) ? DornenoGlobal.ConvertNullToDate(m_dr["CREATED"]) : DateTime.MinValue; }
		}

		public long FileSize
		{
			get { return (m_dr != null && !(m_dr["FILE_SIZE"] is DBNull)) ? Convert.ToInt64(m_dr["FILE_SIZE"]) : 0L; }
		}
	}
}
