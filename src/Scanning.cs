/*
 * ScanTotals is an immutable tally of bytes, files, folders and newest file write time; each Add
 * returns a new value. FolderScanNode holds one folder's scan state under a lock. The first
 * TryBeginScan caller owns the scan and reports progress, then either completion or failure.
 * Completion or failure releases any WaitForCompletion callers, and every update raises Changed
 * after the lock is released.
 */
using System;
using System.Linq;
using System.Threading;

namespace FSFreeSize;

public readonly record struct ScanTotals(
	long Bytes,
	long Files,
	long Folders,
	DateTime? LatestFileWriteTime)
{
	public static ScanTotals Empty => new(0, 0, 0, null);

	/// <summary>
	/// Adds one file: a 100-byte file added to (500, 4, 1, null) gives (600, 5, 1, modified).
	/// </summary>
	public ScanTotals AddFile(long length, DateTime modified)
		=> new(
			Bytes + length,
			Files + 1,
			Folders,
			Max(LatestFileWriteTime, modified));

	/// <summary>
	/// Counts the subfolder itself as well as its contents, so a subfolder reporting 3 folders adds
	/// 4.
	/// </summary>
	public ScanTotals AddFolder(ScanTotals subfolder)
		=> new(
			Bytes + subfolder.Bytes,
			Files + subfolder.Files,
			Folders + subfolder.Folders + 1,
			Max(LatestFileWriteTime, subfolder.LatestFileWriteTime));

	/// <summary>
	/// Each count is clamped at zero. The newest write time is kept, because a maximum cannot be
	/// undone from totals alone.
	/// </summary>
	public ScanTotals Subtract(ScanTotals removed)
		=> new(
			Math.Max(0, Bytes - removed.Bytes),
			Math.Max(0, Files - removed.Files),
			Math.Max(0, Folders - removed.Folders),
			LatestFileWriteTime);

	/// <summary>
	/// A null on either side is ignored; both null gives null.
	/// </summary>
	private static DateTime? Max(DateTime? first, DateTime? second)
	{
		if ( first == null )
		{
			return second;
		}
		if ( second == null )
		{
			return first;
		}
		return first.Value >= second.Value ? first : second;
	}
}

public readonly record struct FolderScanSnapshot(
	ScanTotals Totals,
	bool HasProgress,
	bool IsComplete,
	bool IsFailed);

public sealed class FolderScanNode
{
	private readonly object _syncRoot = new();
	private readonly ManualResetEventSlim _completed = new(false);

	/// <summary>
	/// Uses an int instead of a bool so Interlocked can claim it; 1 means claimed, and it is never
	/// reset.
	/// </summary>
	private int _scanStarted;
	private ScanTotals _totals;
	private bool _hasProgress;
	private bool _isComplete;
	private bool _isFailed;

	public event Action<FolderScanNode>? Changed;

	public FolderScanNode(string fullPath, string name)
	{
		FullPath = fullPath;
		// Falls back to the full path when the name is blank, as with a drive root.
		Name = string.IsNullOrWhiteSpace(name) ? fullPath : name;
	}

	public string Name { get; }
	public string FullPath { get; }
	public bool IsScanStarted => Volatile.Read(ref _scanStarted) == 1;

	public bool IsComplete
	{
		get
		{
			lock ( _syncRoot )
			{
				return _isComplete;
			}
		}
	}

	/// <summary>
	/// Only the first caller sees true, so at most one scan runs per node.
	/// </summary>
	public bool TryBeginScan()
		=> Interlocked.CompareExchange(ref _scanStarted, 1, 0) == 0;

	public void SetProgress(ScanTotals totals)
	{
		lock ( _syncRoot )
		{
			// Progress that arrives after completion is dropped, so it cannot overwrite the final
			// totals.
			if ( _isComplete )
			{
				return;
			}
			_totals = totals;
			_hasProgress = true;
		}
		// Handlers run on the reporting thread after the lock is released.
		Changed?.Invoke(this);
	}

	public void SetComplete(ScanTotals totals)
	{
		lock ( _syncRoot )
		{
			_totals = totals;
			_hasProgress = true;
			_isComplete = true;
		}
		_completed.Set();
		Changed?.Invoke(this);
	}

	/// <summary>
	/// The last totals stay in place. Marking the node complete keeps later progress out and wakes
	/// waiters.
	/// </summary>
	public void SetFailed()
	{
		lock ( _syncRoot )
		{
			_isComplete = true;
			_isFailed = true;
		}
		_completed.Set();
		Changed?.Invoke(this);
	}

	/// <summary>
	/// Returns at once after completion or failure. If the token is cancelled first, it throws
	/// OperationCanceledException.
	/// </summary>
	public void WaitForCompletion(CancellationToken cancellationToken)
		=> _completed.Wait(cancellationToken);

	/// <summary>
	/// Subtracts the totals of a removed subfolder from this completed node.
	/// Returns false while the node is not complete or has failed.
	/// </summary>
	public bool TrySubtract(ScanTotals removed)
	{
		lock ( _syncRoot )
		{
			if ( !_isComplete || _isFailed )
			{
				return false;
			}

			_totals = _totals.Subtract(removed);
		}

		Changed?.Invoke(this);
		return true;
	}

	public ScanTotals GetTotals()
	{
		lock ( _syncRoot )
		{
			return _totals;
		}
	}

	public FolderScanSnapshot GetSnapshot()
	{
		lock ( _syncRoot )
		{
			return new FolderScanSnapshot(_totals, _hasProgress, _isComplete, _isFailed);
		}
	}
}
