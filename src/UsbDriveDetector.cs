/*
 * Decides whether a drive root lies on a USB disk by checking it against a set of "X:" letters.
 * The set is built once, on first use, from two WMI sources merged into it. The first source
 * queries the Windows Storage namespace. The second walks Win32 disk, partition and logical-disk
 * associations. Errors are logged or swallowed, so a lookup that fails returns false.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Windows;

namespace FSFreeSize;

[SupportedOSPlatform("windows")]
public static class UsbDriveDetector
{
	/// <summary>
	/// Lazy loads the set once per process, so drives attached after the first lookup are not in
	/// it.
	/// </summary>
	private static readonly Lazy<HashSet<string>> UsbDriveLetters = new(LoadUsbDriveLetters);

	public static bool IsUsbDrive(string rootPath)
	{
		try
		{
			// "D:\" becomes "D:", which matches the stored form. A null path throws here and ends
			// in the catch as false.
			string driveLetter = rootPath.TrimEnd('\\').ToUpperInvariant();
			return UsbDriveLetters.Value.Contains(driveLetter);
		}
		catch ( Exception ex )
		{
			CrashLogger.WriteException(ex, "USB drive detection failed");
			return false;
		}
	}

	private static HashSet<string> LoadUsbDriveLetters()
	{
		HashSet<string> driveLetters = new(StringComparer.OrdinalIgnoreCase);

		// Both sources add to one case-insensitive set, so a drive found by both appears once.
		AddUsbDriveLettersFromStorageApi(driveLetters);
		AddUsbDriveLettersFromWin32DiskDrive(driveLetters);

		return driveLetters;
	}

	private static void AddUsbDriveLettersFromStorageApi(HashSet<string> driveLetters)
	{
		// Storage API:
		// BusType = 7 means USB on newer Windows versions.
		// Number:
		//   Physical disk number.
		// DiskNumber:
		//   Disk number that contains this partition.
		// DriveLetter:
		//   Drive letter, such as D, without ":".
		try
		{
			ManagementScope storageScope = new("\\\\.\\root\\Microsoft\\Windows\\Storage");
			// Connect throws if this namespace is unavailable. The catch below logs that, and
			// loading goes on to the second source.
			storageScope.Connect();

			using ManagementObjectSearcher diskSearcher
				= new(storageScope, new ObjectQuery("SELECT Number, BusType FROM MSFT_Disk WHERE BusType = 7"));

			foreach ( ManagementObject disk in diskSearcher.Get().Cast<ManagementObject>() )
			{
				object? diskNumber = disk["Number"];
				if ( diskNumber == null )
				{
					continue;
				}

				using ManagementObjectSearcher partitionSearcher
					= new(storageScope, new ObjectQuery($"SELECT DriveLetter FROM MSFT_Partition WHERE DiskNumber = {diskNumber}"));

				foreach ( ManagementObject partition in partitionSearcher.Get().Cast<ManagementObject>() )
				{
					string? driveLetter = partition["DriveLetter"]?.ToString();
					if ( string.IsNullOrWhiteSpace(driveLetter) )
					{
						continue;
					}

					// Turns "D" into "D:"; TrimEnd prevents a doubled colon if one is already
					// present.
					driveLetters.Add(driveLetter.TrimEnd(':') + ":");
				}
			}
		}
		catch ( Exception ex )
		{
			CrashLogger.WriteException(ex, "Loading USB drive letters from MSFT_Disk failed");
		}
	}

	private static void AddUsbDriveLettersFromWin32DiskDrive(HashSet<string> driveLetters)
	{
		/*
		 * Fallback:
		 * Win32_DiskDrive.InterfaceType = USB
		 * -> Win32_DiskDriveToDiskPartition
		 * -> Win32_LogicalDiskToPartition
		 * -> logical disk device id, such as D:
		 */
		try
		{
			using ManagementObjectSearcher diskDriveSearcher
				= new("SELECT DeviceID, InterfaceType FROM Win32_DiskDrive");

			// Reads every disk drive and filters for USB in code by comparing InterfaceType
			// case-insensitively.
			foreach ( ManagementObject diskDrive in diskDriveSearcher.Get().Cast<ManagementObject>() )
			{
				if ( !string.Equals(
					diskDrive["InterfaceType"]?.ToString(),
					"USB",
					StringComparison.OrdinalIgnoreCase) )
				{
					continue;
				}

				string? diskDeviceId = diskDrive["DeviceID"]?.ToString();
				if ( string.IsNullOrWhiteSpace(diskDeviceId) )
				{
					continue;
				}

				// Takes two association hops, from disk to its partitions and from each partition
				// to its logical disks, whose DeviceID has the form "D:".
				foreach ( ManagementObject partition in GetAssociatedObjects(diskDeviceId, "Win32_DiskDriveToDiskPartition") )
				{
					string? partitionDeviceId = partition["DeviceID"]?.ToString();
					if ( string.IsNullOrWhiteSpace(partitionDeviceId) )
					{
						continue;
					}

					foreach ( ManagementObject logicalDisk in GetAssociatedObjects(partitionDeviceId, "Win32_LogicalDiskToPartition") )
					{
						string? driveId = logicalDisk["DeviceID"]?.ToString();
						if ( !string.IsNullOrWhiteSpace(driveId) )
						{
							driveLetters.Add(driveId.ToUpperInvariant());
						}
					}
				}
			}
		}
		catch ( ManagementException )
		{
			// Some systems or WMI providers may not expose this fallback chain.
		}
		catch
		{
			// The detector should never crash the app.
		}
	}

	/// <summary>
	/// Escapes backslashes and single quotes so the device ID fits inside the quoted WQL literal.
	/// Any association other than the disk-to-partition one is queried from Win32_DiskPartition. A
	/// ManagementException gives an empty list, so that branch is skipped.
	/// </summary>
	private static IEnumerable<ManagementObject> GetAssociatedObjects(string deviceId, string associationClass)
	{
		string escapedDeviceId = deviceId.Replace("\\", "\\\\").Replace("'", "\\'");
		string sourceClass = associationClass == "Win32_DiskDriveToDiskPartition"
			? "Win32_DiskDrive"
			: "Win32_DiskPartition";

		try
		{
			using ManagementObjectSearcher searcher
				= new($"ASSOCIATORS OF {{{sourceClass}.DeviceID='{escapedDeviceId}'}} WHERE AssocClass = {associationClass}");

			// ToList reads the results while the searcher is still in scope, before the using
			// block disposes it.
			return searcher.Get().Cast<ManagementObject>().ToList();
		}
		catch ( ManagementException )
		{
			return Array.Empty<ManagementObject>();
		}
	}
}
