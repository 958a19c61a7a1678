using System;
using System.Collections.Generic;

namespace Dorneno.DornenoDBFileStorage.Interfaces
{
	/// <summary>
	/// Settings of the database file storage.
	/// </summary>
	public interface IDbFileStorageConfig
	{
	}

	/// <summary>
	/// What the database holds for an item (its file, a scan, ...).
	/// </summary>
	public interface IDbFileStorageBlob
	{
		/// <summary>
		/// Marks the stored content deleted; true when that worked.
		/// </summary>
		bool DeleteEntity();
	}

	/// <summary>
	/// The stored file of a blob.
	/// </summary>
	public interface IDbFileStorageDFile : IDbFileStorageBlob
	{
	}

	/// <summary>
	/// A stored scan: its pages and its PDF.
	/// </summary>
	public interface IDbFileStorageScan : IDbFileStorageBlob
	{
		IDbFileStorageFileRepresentation PDF { get; }
		IList<IDbFileStorageFileRepresentation> ScanPages { get; }
	}

	/// <summary>
	/// One stored form of an item's content (file, PDF, scan page).
	/// </summary>
	public interface IDbFileStorageFileRepresentation
	{
		bool Exists { get; }
		IDbFileStorageDBinary DBinary { get; }
		DateTime CreationDate { get; }
	}

	/// <summary>
	/// The bytes of a representation.
	/// </summary>
	public interface IDbFileStorageDBinary
	{
		bool Exists { get; }
		long FileSize { get; }
	}
}
