using Seagull.Repository.FileTargets;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// An action that watches a folder.
    /// </summary>
    public interface IFileFolderOptions
    {
        FolderTarget ScanFolder { get; set; }
    }
}
