/*
 * Helpers for file-trigger integrations and wait-for-file actions: they turn a filter into a
 * regex, list matching files under a scan folder, test a found file's size and age, and validate
 * the filter and scan folder. Listing goes from GetSortedFileList to GetFileList, which gathers
 * files recursively through GetFiles and FileFilter, then sorts them and returns full names.
 * Validating the scan folder may create it if it is missing. Messages and exceptions are picked by
 * whether the action object is a trigger integration or a wait-for-file action.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Seagull.Integrations.Integrations;
using Seagull.Integrations.Actions;
using Seagull.Repository;
using Seagull.Repository.FileTargets;
using Seagull.Performance;

namespace Seagull.Integrations
{
  internal class FileDetectionUtility
  {
    /// <summary>
    /// FileFilter never matches a name ending with this suffix, so such files are left out of
    /// detection whatever the filter is.
    /// </summary>
    public const string NoDetectionFileExtension = "._@nOtrIggeR@_";
    public static readonly int MaxDirectoryLength = 248;
    public static readonly int MaxPathLength = 260;

    /// <summary>
    /// Regular-expression filters are used as given, so they are unanchored and case-sensitive
    /// unless the pattern says otherwise. Any other filter type is treated as a wildcard: it is
    /// escaped, * becomes .* and ? becomes .?, and the result is anchored and case-insensitive; for
    /// example *.txt escapes to \*\.txt and ends as (?i)^.*\.txt$.
    /// </summary>
    internal static Regex GetFilterRegex(string filter, FilterType filterType)
    {
      switch (filterType)
      {
        case FilterType.RegularExpression:
          return new Regex(filter);

        case FilterType.Wildcard:
        default:
          string pattern = "(?i)^" + Regex.Escape(filter).Replace("\\*", ".*").Replace("\\?", ".?") + "$";
          return new Regex(pattern);
      }
    }

    /// <summary>
    /// Returns null when the action object is neither a FileTriggerIntegration nor a
    /// WaitForFileAction, and also when listing fails, so callers must not read null as an empty
    /// folder. Cancellation is rethrown; any other failure is written as a warning through the
    /// matching action, with the folder name and exception text.
    /// </summary>
    internal static List<string> GetSortedFileList(ActionContext actionContext, RepositoryFolder folder, Regex filterRegex, bool includeSubFolders,
                                                   List<SortOrderItem> sortOrderItemList, IntegrationAction actionObject, System.Threading.CancellationToken cancelToken, string tokenFileName = null)
    {
      var integrationAction = actionObject as FileTriggerIntegration;
      var waitForFileAction = actionObject as WaitForFileAction;
      if (integrationAction == null && waitForFileAction == null) //Should never happen!
        return null;
      try
      {
        return GetFileList(folder, filterRegex, includeSubFolders, sortOrderItemList, cancelToken, tokenFileName);
      }
      catch (Exception exception)
      {
        if (exception is OperationCanceledException)
          throw;
        if (integrationAction != null)
          integrationAction.WriteMessage(actionContext, ActionMessageLevel.Warning, Properties.Resources.Msg_FileTriggerIntegration_UnableToAccessScanFolder,
                                          actionObject.DisplayName, folder.FullName, exception.Message);
        else
          waitForFileAction.WriteMessage(actionContext, ActionMessageLevel.Warning, Properties.Resources.Msg_WaitForFileAction_UnableToAccessScanFolder,
                                      actionObject.DisplayName, folder.FullName, exception.Message);

        return null;
      }
    }

    /// <summary>
    /// Sorts with FileInfoComparer only when a sort order is given; otherwise the files keep the
    /// order they were gathered in. tokenFileName, when set, names a file to leave out.
    /// </summary>
    internal static List<string> GetFileList(RepositoryFolder folder, Regex filterRegex, bool includeSubFolders, List<SortOrderItem> sortOrderItemList, System.Threading.CancellationToken cancelToken, string tokenFileName = null)
    {
      var fileCollection = new RepositoryFileCollection();
      // Shared across the whole recursion, so each folder path is scanned at most once.
      var traversedFolders = new HashSet<string>();
      GetFiles(folder, filterRegex, tokenFileName, includeSubFolders, fileCollection, traversedFolders, cancelToken);
      var list = new List<RepositoryFile>();
      list.AddRange(fileCollection);
      if (sortOrderItemList != null)
        list.Sort(new FileInfoComparer(sortOrderItemList));
      var _result = new List<string>();
      foreach (RepositoryFile file in list)
        _result.Add(file.FullName);
      return _result;
    }

    /// <summary>
    /// Depth-first walk that adds files to foundFiles; a folder already visited, or one that does
    /// not exist, adds nothing and ends that branch.
    /// </summary>
    private static void GetFiles(RepositoryFolder currentFolder, Regex filter, string ignoredFileName, bool includeSubFolders,
                                 RepositoryFileCollection foundFiles, HashSet<string> traversedFolders, System.Threading.CancellationToken cancelToken)
    {
      if (traversedFolders.Contains(currentFolder.FullName))
        return; //Prevent circular loop by ignoring folders we have visited.
      traversedFolders.Add(currentFolder.FullName);
      if (!currentFolder.Exists())
        return;
      // The regex is tested on the file name only, and FileFilter also drops names ending in
      // NoDetectionFileExtension before the file information is fetched.
      var repositoryFileCollection = currentFolder.GetFiles(new FileFilter(@file => filter.IsMatch(@file.Name)), cancelToken);

      foreach (RepositoryFile repositoryFile in repositoryFileCollection)
      {
        //Apply filter (file filtering is done above, before the file information is retrieved):
        if (String.Compare(repositoryFile.Name, ignoredFileName, true) == 0)
          continue; //If file is the ignored file, don't add it to the list, we want to ignore it.

        // On local paths, files ending in .lnk are skipped; on other paths every matching file is
        // kept.
        if (!Seagull.Repository.Path.IsLocalFilePath(repositoryFile.FullName) || !repositoryFile.FullName.EndsWith(".lnk"))
          foundFiles.Add(repositoryFile);
      }

      if (includeSubFolders)
      {
        // Subfolders are not run through the filter regex; only the .lnk rule on local paths
        // excludes any, and each one is searched with includeSubFolders kept true.
        RepositoryFolderCollection repositoryFolderCollection = currentFolder.GetFolders();
        foreach (RepositoryFolder folder in repositoryFolderCollection)
        {
          if (!Seagull.Repository.Path.IsLocalFilePath(folder.FullName) || !folder.FullName.EndsWith(".lnk"))
            GetFiles(folder, filter, ignoredFileName, true, foundFiles, traversedFolders, cancelToken);
        }
      }
    }

    /// <summary>
    /// Any exception from the permission check counts as having no permission.
    /// </summary>
    internal static bool CheckFolderHasReadWritePermission(FolderTarget folderFileTarget)
    {
      try
      {
        return folderFileTarget.HasReadWritePermissions();
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// A minimum size of 0 or less, a maximum of -1 or less, or an age of 0 or less turns off that
    /// check. waitForMs stays NaN unless the age check runs. Any exception gives false.
    /// </summary>
    internal static bool CheckFileCondition(int detectedFileMinimumSize, int detectedFileMaximumSize, int detectedFileAge, FileTarget fileTarget, System.Threading.CancellationToken cancelToken, out double waitForMs)
    {
      waitForMs = Double.NaN;
      try
      {
        var fileBeingDetected = fileTarget.File;
        if (!fileBeingDetected.Exists(cancelToken))
          return false;

        if (detectedFileMinimumSize > 0 && fileBeingDetected.FileInfo.Length < detectedFileMinimumSize)
          return false;

        // A maximum of 0 still runs this check, so only empty files pass it.
        if (detectedFileMaximumSize > -1 && fileBeingDetected.FileInfo.Length > detectedFileMaximumSize)
          return false;

        var fileTimestamp = fileBeingDetected.FileInfo.LastWriteTime;

        if (detectedFileAge > 0)
        {
          // The remaining wait is the required age minus the milliseconds since the last write.
          // With an age of 5000 and a file written 2000 ms ago, waitForMs is 3000 and the check
          // fails. If the file was written 6000 ms ago, waitForMs is -1000 and the check passes.
          waitForMs = detectedFileAge - DateTime.Now.Subtract(fileTimestamp).TotalMilliseconds;
          if (waitForMs > 0)
            return false;
        }
        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Does nothing for other action kinds. Otherwise it throws InvalidIntegrationActionException,
    /// with the message for that action kind, first for a null or empty filter and then for a
    /// filter still holding unresolved variables.
    /// </summary>
    internal static void ValidateFilter(string filter, IntegrationAction actionObject)
    {
      var isTrigger = (actionObject as FileTriggerIntegration) != null;
      if (!isTrigger && !(actionObject is WaitForFileAction))
        return;
      if (String.IsNullOrEmpty(filter))
      {
        string msgFormat = isTrigger? Properties.Resources.Msg_FileTriggerIntegration_ErrorEmptyFilter : Properties.Resources.Msg_WaitForFileAction_ErrorEmptyFilter;
        throw new InvalidIntegrationActionException(msgFormat, actionObject.DisplayName);
      }

      if (Seagull.Framework.Collections.DynamicConcurrentDictionary.HasUnresolvedVariables(filter))
      {
        string msgFormat = isTrigger? Properties.Resources.Msg_FileTriggerIntegration_Filter_HasUnresolvedVariables : Properties.Resources.Msg_WaitForFileAction_Filter_HasUnresolvedVariables;
        throw new InvalidIntegrationActionException(msgFormat, actionObject.DisplayName, filter);
      }
    }

    /// <summary>
    /// Checks in order: the path has no unresolved variables and is valid. If the folder is
    /// missing, the parent must be readable and the folder is then created. Finally the folder must
    /// exist and allow reading and writing. Each failure throws InvalidIntegrationActionException.
    /// </summary>
    internal static void ValidateScanFolder(ActionContext actionContext, FolderTarget scanFolder, IntegrationAction actionObject)
    {
      var isTrigger = (actionObject as FileTriggerIntegration) != null;
      var integrationAction = actionObject as FileTriggerIntegration;
      var waitForFileAction = actionObject as WaitForFileAction;
      if (!isTrigger && waitForFileAction == null) //When called from the IMS
        return;

      if (Seagull.Framework.Collections.DynamicConcurrentDictionary.HasUnresolvedVariables(scanFolder.Path))
      {
        string msgFormat = isTrigger? Properties.Resources.Msg_FileTriggerIntegration_ScanFolder_HasUnresolvedVariables : Properties.Resources.Msg_WaitForFileAction_ScanFolder_HasUnresolvedVariables;
        throw new InvalidIntegrationActionException(msgFormat, actionObject.DisplayName, scanFolder.Path);
      }

      if (!Seagull.Repository.Path.IsValidPath(scanFolder.Path))
      {
        string msgFormat = isTrigger ? Properties.Resources.Msg_FileTriggerIntegration_ScanFolder_InvalidFolderPath : Properties.Resources.Msg_WaitForFileAction_ScanFolder_InvalidFolderPath;
        throw new InvalidIntegrationActionException(msgFormat, actionObject.DisplayName, scanFolder.Path);
      }

      if (!scanFolder.Folder.Exists(actionObject.CancelToken))
      {
        //Check that parent folder exists.
        string parentFolderPath = Seagull.Repository.Path.GetParentDirectory(scanFolder.Path);
        if (parentFolderPath == null)
          parentFolderPath = scanFolder.Path; //Scan folder is a root folder.

        //Check relevant access permissions:
        try
        {
          // Refreshing the parent is the read test; if it fails, validation stops before any
          // folder is created.
          var parentFolder = RepositoryFolder.FromPath(parentFolderPath, scanFolder.FileSystem.Settings);

          //Can we read?
          parentFolder.Refresh(actionObject.CancelToken);
        }
        catch (Exception exception)
        {
          if (exception is OperationCanceledException)
            throw;
          string msgFormat = isTrigger ? Properties.Resources.Msg_FileTriggerIntegration_AccessingParentDirFailed : Properties.Resources.Msg_WaitForFileAction_AccessingParentDirFailed;
          throw new InvalidIntegrationActionException(msgFormat, actionObject.DisplayName, parentFolderPath, exception.Message.TrimEnd());
        }

        //Try creating the scan folder:
        try
        {
          //Can only add a directory if the path is not a root volume. It is probably from
          //Shared drive (the //server/ part of the path), so ignore it.
          if (Seagull.Repository.Path.GetPathRoot(scanFolder.Path) != scanFolder.Path)
          {
            // Creation is skipped when the path is its own root, so such a folder goes straight on
            // to the existence check below.
            RepositoryFolder.NewFolder(scanFolder.Path, scanFolder.FileSystem.Settings);
            if (isTrigger)
              integrationAction.WriteMessage(actionContext, ActionMessageLevel.Info, Properties.Resources.Msg_FileTriggerIntegration_ScanFolderCreated, scanFolder.Path);
            else
              waitForFileAction.WriteMessage(actionContext, ActionMessageLevel.Info, Properties.Resources.Msg_WaitForFileAction_ScanFolderCreated, scanFolder.Path);
          }
        }
        catch (PathTooLongException)
        {
          // This handler comes before the general one so that a too-long path gets its own
          // message, which includes MaxDirectoryLength.
          string msgFormat = isTrigger ? Properties.Resources.Msg_FileTriggerIntegration_ScanFolderTooLong : Properties.Resources.Msg_WaitForFileAction_ScanFolderTooLong;
          throw new InvalidIntegrationActionException(msgFormat, actionObject.DisplayName, scanFolder.Path, MaxDirectoryLength);
        }
        catch (Exception exception)
        {
          string msgFormat = isTrigger ? Properties.Resources.Msg_FileTriggerIntegration_ScanFolderCreationFailed : Properties.Resources.Msg_WaitForFileAction_ScanFolderCreationFailed;
          throw new InvalidIntegrationActionException(msgFormat, actionObject.DisplayName, scanFolder.Path, exception.Message.TrimEnd());
        }
      }

      //Check the scan folder exists:
      if (!scanFolder.Folder.Exists(actionObject.CancelToken))
      {
        string msgFormat = isTrigger ? Properties.Resources.Msg_FileTriggerIntegration_ScanFolderNotFound : Properties.Resources.Msg_WaitForFileAction_ScanFolderNotFound;
        throw new InvalidIntegrationActionException(msgFormat, actionObject.DisplayName, scanFolder.Path);
      }

      //Check read and write permissions:
      if (!CheckFolderHasReadWritePermission(scanFolder))
      {
        string msgFormat = isTrigger ? Properties.Resources.Msg_FileTriggerIntegration_ScanFolderNoReadWritePermission : Properties.Resources.Msg_WaitForFileAction_ScanFolderNoReadWritePermission;
        throw new InvalidIntegrationActionException(msgFormat, actionObject.DisplayName, scanFolder.Path);
      }
    }

    /// <summary>
    /// Rejects names ending in NoDetectionFileExtension using an ordinal check, then defers to the
    /// supplied delegate; a null delegate matches every other item.
    /// </summary>
    public class FileFilter : IRepositoryFilter
    {
      public delegate bool MatchChecker(RepositoryItem item);

      private MatchChecker _matcherChecker;

      public FileFilter(MatchChecker matchChecker)
      {
        _matcherChecker = matchChecker;
      }

      public bool IsMatch(RepositoryItem item)
      {
        if (item.Name.EndsWith(NoDetectionFileExtension, StringComparison.InvariantCulture))
          return false;

        return _matcherChecker == null ? true : _matcherChecker.Invoke(item);
      }
    }
  }
}
