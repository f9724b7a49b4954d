/*
 * Builds one display row per file, holding both raw values (size, percent, write time) and their
 * formatted text. FromFile reads the file's properties directly. If that read throws an access or
 * I/O error, it falls back to FromUnavailableFile, which retries only the length and marks the
 * rest "Not readable".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace FSFreeSize;

/// <summary>
/// Row model for the folder's immediate-file list.
/// </summary>
public sealed class FileSystemEntryViewModel
{
	public required string Name { get; init; }
	public required string FullPath { get; init; }
	// Raw value kept in bytes so the list can sort by size while displaying a readable value.
	public long SizeBytes { get; init; } = 0;
	public string SizeText { get; init; } = string.Empty;
	// Share of the drive's total size; zero when the drive's total size is unknown.
	public double DrivePercent { get; init; } = 0;
	public string DrivePercentText { get; init; } = string.Empty;
	public DateTime Modified { get; init; }
	public string ModifiedText { get; init; } = string.Empty;
	public string AttributesText { get; init; } = string.Empty;

	public static FileSystemEntryViewModel FromFile(FileInfo file, long driveTotalBytes)
	{
		try
		{
			// Example: a 1,048,576-byte file on a 1,073,741,824-byte drive gives 0.09765625, which
			// shows as "0.0977 %" with culture separators.
			double drivePercent = driveTotalBytes <= 0 ? 0 : file.Length * 100.0 / driveTotalBytes;
			return new FileSystemEntryViewModel
			{
				Name = file.Name,
				FullPath = file.FullName,
				SizeBytes = file.Length,
				SizeText = FormatBytes(file.Length),
				DrivePercent = drivePercent,
				DrivePercentText = $"{drivePercent:N4} %",
				Modified = file.LastWriteTime,
				ModifiedText = file.LastWriteTime.ToString("g", CultureInfo.CurrentCulture),
				AttributesText = FormatAttributes(file.Attributes)
			};
		}
		catch ( UnauthorizedAccessException )
		{
			return FromUnavailableFile(file, driveTotalBytes);
		}
		catch ( IOException )
		{
			return FromUnavailableFile(file, driveTotalBytes);
		}
	}

	/// <summary>
	/// Tries the length once more. Without a length, SizeBytes is 0, the size and attributes show
	/// "Not readable", and the percent text is empty. Modified keeps default(DateTime) and
	/// ModifiedText is empty.
	/// </summary>
	private static FileSystemEntryViewModel FromUnavailableFile(FileInfo file, long driveTotalBytes)
	{
		long? length = TryGetLength(file);
		double drivePercent = driveTotalBytes <= 0 || length == null ? 0 : length.Value * 100.0 / driveTotalBytes;

		return new FileSystemEntryViewModel
		{
			Name = file.Name,
			FullPath = file.FullName,
			SizeBytes = length ?? 0,
			SizeText = length == null ? "Not readable" : FormatBytes(length.Value),
			DrivePercent = drivePercent,
			DrivePercentText = length == null ? string.Empty : $"{drivePercent:N4} %",
			ModifiedText = string.Empty,
			AttributesText = "Not readable",
		};
	}

	/// <summary>
	/// Divides by 1024 until the value is under 1024 or the unit is TB, so 1,536 gives "1.5 KB" and
	/// 5 PB gives "5,120.0 TB".
	/// </summary>
	private static string FormatBytes(long bytes)
	{
		string[] units = ["B", "KB", "MB", "GB", "TB"];
		double value = bytes;
		int unitIndex = 0;
		while ( value >= 1024 && unitIndex < units.Length - 1 )
		{
			value /= 1024;
			unitIndex++;
		}
		return $"{value.ToString("N1", CultureInfo.CurrentCulture)} {units[unitIndex]}";
	}

	/// <summary>
	/// Returns null instead of throwing on the same two exception types, which lets the caller tell
	/// "size unknown" apart from a real zero.
	/// </summary>
	private static long? TryGetLength(FileInfo file)
	{
		try
		{
			return file.Length;
		}
		catch ( UnauthorizedAccessException )
		{
			return null;
		}
		catch ( IOException )
		{
			return null;
		}
	}

	/// <summary>
	/// Reports only Hidden, System and Read-only, in that fixed order, and ignores other flags;
	/// Hidden|ReadOnly gives "Hidden, Read-only".
	/// </summary>
	private static string FormatAttributes(FileAttributes attributes)
	{
		List<string> values = [];
		if ( attributes.HasFlag(FileAttributes.Hidden) )
		{
			values.Add("Hidden");
		}
		if ( attributes.HasFlag(FileAttributes.System) )
		{
			values.Add("System");
		}
		if ( attributes.HasFlag(FileAttributes.ReadOnly) )
		{
			values.Add("Read-only");
		}
		return values.Count == 0 ? string.Empty : string.Join(", ", values);
	}
}
