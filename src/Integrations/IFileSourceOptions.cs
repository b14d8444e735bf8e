/*
 * Declares the settings that choose which files a folder-watching action takes: filter, size and
 * age bounds, sort keys, a move-to folder and multi-server scanning.
 */
using System.Collections.Generic;
using Seagull.Repository.FileTargets;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Which files a folder-watching action takes, and in which order.
    /// </summary>
    public interface IFileSourceOptions
    {
        bool MultipleServerScanning { get; set; }
        string Filter { get; set; }
        FilterType FilterType { get; set; }
        FolderTarget MoveToFolder { get; set; }
        /// <summary>
        /// FileInfoComparer applies these keys in list order, and the first key that differs
        /// decides.
        /// </summary>
        List<SortOrderItem> DetectedFileSortOrderList { get; set; }
        int DetectedFileMinimumSize { get; set; }
        int DetectedFileMaximumSize { get; set; }
        int DetectedFileAge { get; set; }
    }
}
