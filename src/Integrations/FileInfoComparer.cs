using System;
using System.Collections.Generic;
using Seagull.Repository;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Orders files by each sort item in turn; the first key that differs decides. Files equal on
    /// every key are ordered by full name, so the order does not change from scan to scan.
    /// </summary>
    internal class FileInfoComparer : IComparer<RepositoryFile>
    {
        private readonly List<SortOrderItem> _sortOrderItemList;

        public FileInfoComparer(List<SortOrderItem> sortOrderItemList)
        {
            _sortOrderItemList = sortOrderItemList;
        }

        public int Compare(RepositoryFile x, RepositoryFile y)
        {
            foreach (var item in _sortOrderItemList)
            {
                int result;
                switch (item.SortOrderField)
                {
                    case SortOrderField.CreationTime:
                        result = x.FileInfo.CreationTime.CompareTo(y.FileInfo.CreationTime);
                        break;
                    case SortOrderField.LastModifiedTime:
                        result = x.FileInfo.LastWriteTime.CompareTo(y.FileInfo.LastWriteTime);
                        break;
                    case SortOrderField.Size:
                        result = x.FileInfo.Length.CompareTo(y.FileInfo.Length);
                        break;
                    default:
                        result = string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
                        break;
                }

                if (result != 0)
                    return item.SortOrderDirection == SortOrderDirection.Descending ? -result : result;
            }

            return string.CompareOrdinal(x.FullName, y.FullName);
        }
    }
}
