/*
 * Snapshots a wait-for-file action's scan folder and filter, building a new FolderTarget from the
 * action's file system and path.
 */
using Seagull.Repository.FileTargets;

namespace Seagull.Integrations.Actions
{
  internal class WaitForFileActionState
  {
    public FolderTarget ScanFolder;
    public string Filter;

    public WaitForFileActionState(WaitForFileAction action)
    {
        ScanFolder = new FolderTarget() { FileSystem = action.ScanFolder.FileSystem, Path = action.ScanFolder.Path };
        Filter = action.Filter;
    }
  }
}
