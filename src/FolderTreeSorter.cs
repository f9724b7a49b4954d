/*
 * Keeps one process-wide sort choice and reorders folder collections to match it in place. Set
 * records the column and direction, and ApplyTo does nothing until Set has been called. ApplyTo
 * computes the target order, then applies it with Move calls, so observers see moves instead of a
 * reset. Recursion descends only into real folders' Children.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace FSFreeSize;

public enum FolderTreeSortColumn
{
	Name,
	Size,
	Folders,
	Files,
	LastChangeTime,
	DrivePercent
}

public static class FolderTreeSorter
{
	/// <summary>
	/// Null means no sort has been chosen, and ApplyTo returns at once.
	/// </summary>
	public static FolderTreeSortColumn? CurrentColumn { get; private set; }
	public static ListSortDirection CurrentDirection { get; private set; } = ListSortDirection.Ascending;

	public static void Set(FolderTreeSortColumn column, ListSortDirection direction)
	{
		CurrentColumn = column;
		CurrentDirection = direction;
	}

	public static void ApplyTo(ObservableCollection<FolderViewModel> folders, bool recursive)
	{
		if ( CurrentColumn == null ) { return; }

		if ( folders.Count > 1 )
		{
			// Non-real folders always sort after real ones, whatever the direction. Inside each
			// group the column comparer decides, and full ties keep their original index order.
			List<FolderViewModel> reorderedFolders
				= folders.Select((folder, index) => new FolderSortItem(folder, index))
					 .OrderBy(item => !item.Folder.IsRealFolder ? 1 : 0)
					 .ThenBy(item => item, new FolderSortItemComparer(CurrentColumn.Value, CurrentDirection))
					 .ThenBy(item => item.Index)
					 .Select(item => item.Folder)
					 .ToList();

			// Positions before targetIndex are already final, so each Move only shifts later
			// items. Example: [C,A,B] becomes [A,C,B] with Move(1,0), then [A,B,C] with Move(2,1).
			for ( int targetIndex = 0; targetIndex < reorderedFolders.Count; targetIndex++ )
			{
				int currentIndex = folders.IndexOf(reorderedFolders[targetIndex]);
				if ( currentIndex >= 0 && currentIndex != targetIndex )
				{
					folders.Move(currentIndex, targetIndex);
				}
			}
		}

		if ( !recursive )
		{
			return;
		}

		// Children of non-real folders are left in their existing order.
		foreach ( FolderViewModel folder in folders.Where(folder => folder.IsRealFolder) )
		{
			ApplyTo(folder.Children, true);
		}
	}

	/// <summary>
	/// Culture-aware and case-insensitive, so "alpha" and "Alpha" tie on name.
	/// </summary>
	private static readonly StringComparer NameComparer = StringComparer.CurrentCultureIgnoreCase;

	/// <summary>
	/// Pairs a folder with its original position so ties can fall back to it.
	/// </summary>
	private readonly record struct FolderSortItem(FolderViewModel Folder, int Index);

	private sealed class FolderSortItemComparer
		: IComparer<FolderSortItem>
	{
		private readonly FolderTreeSortColumn column;
		private readonly ListSortDirection direction;

		public FolderSortItemComparer(FolderTreeSortColumn column, ListSortDirection direction)
		{
			this.column = column;
			this.direction = direction;
		}

		/// <summary>
		/// Nullable.Compare ranks a null LastChangeTime before any value. Descending negates the
		/// final result, so the name tie-breaker is reversed as well.
		/// </summary>
		public int Compare(FolderSortItem x, FolderSortItem y)
		{
			int comparison
				= column switch
				{
					FolderTreeSortColumn.Size => x.Folder.SizeBytes.CompareTo(y.Folder.SizeBytes),
					FolderTreeSortColumn.Folders => x.Folder.FolderCount.CompareTo(y.Folder.FolderCount),
					FolderTreeSortColumn.Files => x.Folder.FileCount.CompareTo(y.Folder.FileCount),
					FolderTreeSortColumn.LastChangeTime => Nullable.Compare(x.Folder.LastChangeTime, y.Folder.LastChangeTime),
					FolderTreeSortColumn.DrivePercent => x.Folder.DrivePercent.CompareTo(y.Folder.DrivePercent),
					_ => NameComparer.Compare(x.Folder.Name, y.Folder.Name),
				};

			// If the current folder column gives two rows the same rank, use name only as a tie-breaker.
			if ( comparison == 0 && column != FolderTreeSortColumn.Name )
			{
				comparison = NameComparer.Compare(x.Folder.Name, y.Folder.Name);
			}

			return direction switch
			{
				ListSortDirection.Ascending => comparison,
				ListSortDirection.Descending => -comparison,
				_ => comparison,
			};
		}
	}
}
