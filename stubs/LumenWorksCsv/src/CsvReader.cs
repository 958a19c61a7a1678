using System;
using System.IO;
using Sylvan.Data.Csv;

namespace LumenWorks.Framework.IO.Csv
{
	/// <summary>
	/// Stand-in for LumenWorks' CsvReader with the members that 016's Crawler calls; the parsing is
	/// done by NuGet Sylvan.Data.Csv.
	/// </summary>
	public class CsvReader : IDisposable
	{
		private readonly CsvDataReader m_Reader;
		private bool m_bEndOfStream;

		/// <param name="hasHeaders">the first record holds the field names</param>
		/// <param name="delimiter">the field separator</param>
		public CsvReader(TextReader reader, bool hasHeaders, char delimiter)
		{
			m_Reader = CsvDataReader.Create(reader, new CsvDataReaderOptions { HasHeaders = hasHeaders, Delimiter = delimiter });
		}

		/// <summary>
		/// Number of fields of a record (of the header record when there is one).
		/// </summary>
		public int FieldCount
		{
			get { return m_Reader.FieldCount; }
		}

		/// <summary>
		/// True once a read found no more records.
		/// </summary>
		public bool EndOfStream
		{
			get { return m_bEndOfStream; }
		}

		public string[] GetFieldHeaders()
		{
			string[] headers = new string[m_Reader.FieldCount];
			for (int i = 0; i < headers.Length; i++)
				headers[i] = m_Reader.GetName(i);
			return headers;
		}

		/// <summary>
		/// Moves to the next record; false at the end of the data.
		/// </summary>
		public bool ReadNextRecord()
		{
			if (m_bEndOfStream)
				return false;
			if (!m_Reader.Read())
				m_bEndOfStream = true;
			return !m_bEndOfStream;
		}

		/// <summary>
		/// Field i of the current record ("" for a field the record does not have).
		/// </summary>
		public string this[int field]
		{
			get { return field < m_Reader.RowFieldCount ? m_Reader.GetString(field) : string.Empty; }
		}

		public void Dispose()
		{
			m_Reader.Dispose();
		}
	}
}
