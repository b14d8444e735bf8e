using System;
using System.IO;
using System.Xml.Serialization;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Diagnostics;
using System.Threading;
using System.Web;
using System.Xml;
using Seagull.Repository;
using Seagull.Repository.FileTargets;
using Seagull.Framework;
using Seagull.Framework.Collections;
using Seagull.Framework.Extensions;
using Seagull.Integrations.Core;
using Seagull.Integrations.Utilities;
using Seagull.Integrations.Properties;

namespace Seagull.Integrations.Actions
{
    [Serializable]
    [XmlRoot("SaveFileAction")]
    public class SaveFileAction : IntegrationAction
    {
        /// <summary>
        /// Values follow the Windows TOKEN_ELEVATION_TYPE numbering from 1, so the Int32 read from
        /// the token casts directly.
        /// </summary>
        enum TokenElevationType
        {
            TokenElevationTypeDefault = 1,
            TokenElevationTypeFull,
            TokenElevationTypeLimited
        }

        // TOKEN_INFORMATION_CLASS.TokenElevationType
        private const int TokenElevationTypeInformationClass = 18;

        /// <summary>
        /// SetLastError lets the Win32 error code be read after a failed call.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

        //--------------------------------------------------------------------------------
        // Construction
        //--------------------------------------------------------------------------------
        public SaveFileAction()
        {
            InitializeProperties_SaveFileAction();
        }

        //--------------------------------------------------------------------------------
        // Static Local Functions
        //--------------------------------------------------------------------------------

        /// <summary>
        /// Returns the folder location to save to. If the path already contains a \,
        /// it is used as is. Otherwise the file is placed in an Export folder below the
        /// system, personal or application base folder.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="actionContext"></param>
        /// <returns></returns>
        private static string DetermineFolderLocation(FileTarget file, ActionContext actionContext)
        {
            // There is no path to determine, so we return as is
            if (!SaveFileUtility.IsLocalFileSystem(file)) { return file.Path; }
            
            // Any separator, \ or /, counts as a folder path, so a relative "reports\out.csv" is returned
            // unchanged. Only a bare name like "out.csv" is placed in an Export folder.
            if(file.Path.IndexOfAny(new[] { '\\', '/' }) != -1)
            {
                // We got a folder like path
                // so we return as is, no checks 
                return file.Path;
            }
                
            // Stays empty unless %ApplicationName% is defined. Then Export sits directly below the
            // base folder; otherwise one level below the application name.
            string dblpath = string.Empty;
            if (actionContext != null && actionContext.Variables.Dictionary.ContainsKey("%ApplicationName%"))
                dblpath = string.Format("{0}\\", actionContext.Variables.Substitute("%ApplicationName%"));

            string fileName = file.Path;
            string actionFolder;
            try
            {
                // Under the system account the Export folder goes below %SystemRoot%; any other
                // account uses its Personal folder.
                var currentIdentity = WindowsIdentity.GetCurrent();
                if (currentIdentity.IsSystem)
                {
                    // With %SystemRoot% = C:\Windows and application name "Payroll", "out.csv"
                    // becomes "C:\Windows\Payroll\Export\out.csv".
                    actionFolder = string.Format("{0}\\{1}Export\\{2}",
                                                       Environment.ExpandEnvironmentVariables("%SystemRoot%"),
                                                       dblpath,
                                                       fileName);
                }
                else
                {
                    actionFolder = string.Format("{0}\\{1}Export\\{2}",
                                                       Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                                       dblpath,
                                                       fileName);
                }
            }
            catch (InvalidOperationException)
            {
                // We are in a server OS and don't have an interactive user present
                actionFolder = string.Format("{0}\\{1}Export\\{2}",
                                             AppDomain.CurrentDomain.BaseDirectory,
                                             dblpath,
                                             fileName);
            }

            return actionFolder;

        }

        /// <summary>
        /// Validates that the target file can be written with the given save mode.
        /// </summary>
        /// <param name="fileTarget"></param>
        /// <param name="displayName"></param>
        /// <param name="fileMode"></param>
        /// <param name="cancelToken"></param>
        private static void ValidateWritableRepositoryFile(FileTarget fileTarget, string displayName, FileActionSaveMethod fileMode,
            CancellationToken cancelToken)
        {
            // A token already on the target is kept. The one passed in is still used for the
            // writability checks below.
            if(fileTarget.CancelToken == CancellationToken.None)
            {
                //  Set the cancellation token if none provided
                fileTarget.CancelToken = cancelToken;
            }
            #region Validate the target file

            // Rejects paths ending in a separator, such as "C:\Export\", before any file-system
            // access.
            if (Repository.Path.GetFileName(fileTarget.Path) == string.Empty)
            {
                // Handle the case of the path with no file name
                throw new InvalidIntegrationActionException(Resources.Msg_SaveFileAction_EmptyFileName, displayName);
            }

            // NOTE: Testing for existence with invalid file paths can hang indefinitely, so we need to first make sure
            // the path is valid by accessing the RepositoryFile property of the fileTarget itself

            // Test connection to file and path by accessing repository object.
            try
            {
                // The value is discarded; only an exception from creating the repository object
                // matters, and it is reported as an invalid path.
                var tempobject = fileTarget.File;
            }
            catch (Exception ex)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_SaveFileAction_InvalidFilePath,
                                                            displayName, fileTarget.Path, ex.Message);
            }
            #endregion

            // We need to validate if user has access to folder
            //Only if we are going to be trying to write to the file do we need to test it.
            try
            {
                // Only Append and Overwrite write into an existing file. The other modes either
                // pick a new name or stop when the file exists, so only the parent folder is
                // tested for them.
                if (fileMode == FileActionSaveMethod.Append || fileMode == FileActionSaveMethod.Overwrite)
                {
                    // We have to be able to write
                    if (fileTarget.Exists)
                    {
                        SaveFileUtility.ValidateWritable(fileTarget, cancelToken);
                    }
                }

                // Also, ouruselves must be able to write
                SaveFileUtility.ValidateParentFolderWritable(fileTarget, cancelToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through unwrapped so it is not reported as a bad path.
                throw;
            }
            catch (InvalidIntegrationActionException ex)
            {
                // Failures raised by the writability checks get the Unwritable message; any other
                // exception is reported as an invalid path.
                throw new InvalidIntegrationActionException(Resources.Msg_SaveFileAction_Unwritable, 
                                                            displayName, fileTarget.Path, ex.Message);
            }
            catch (Exception ex)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_SaveFileAction_InvalidFilePath, 
                                                            displayName, fileTarget.Path, ex.Message);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when there is no identity, when the OS is older than NT
        /// 6, or when the token query fails. Members of the Administrators role return true without
        /// querying the token.
        /// </summary>
        private static bool IsUACEnabled()
        {
            var currentIdentity = WindowsIdentity.GetCurrent();
            if (currentIdentity == null)
            {
                throw new InvalidOperationException();
            }

            WindowsPrincipal principal = new WindowsPrincipal(currentIdentity);
            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                return true;
            }

            // Token elevation information exists only from Windows NT 6.0 on.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || Environment.OSVersion.Version.Major < 6)
            {
                throw new InvalidOperationException();
            }

            // The elevation type is one 32-bit enum value, so a 4-byte buffer is enough.
            int sizeOfTokenInfo = Marshal.SizeOf(typeof(int));
            IntPtr ptrTokenInfo = Marshal.AllocHGlobal(sizeOfTokenInfo);
            IntPtr ptrToken;
            bool retValue;
            TokenElevationType tokenInfo;

            try
            {
                ptrToken = currentIdentity.Token;
                retValue = GetTokenInformation(ptrToken, TokenElevationTypeInformationClass,
                                                   ptrTokenInfo, sizeOfTokenInfo, out sizeOfTokenInfo);
                if (!retValue)
                {
                    Marshal.GetExceptionForHR(Marshal.GetHRForLastWin32Error());
                    throw new InvalidOperationException();
                }

                // Default means the token has no linked elevated or limited token. Full and
                // Limited occur only while UAC is on.
                tokenInfo = (TokenElevationType)Marshal.ReadInt32(ptrTokenInfo);

                return (tokenInfo == TokenElevationType.TokenElevationTypeFull
                        || tokenInfo == TokenElevationType.TokenElevationTypeLimited);
            }
            finally
            {
                // The buffer is freed on every path, including the throw after a failed query.
                if (ptrTokenInfo != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrTokenInfo);
                }
            }
        }

        //--------------------------------------------------------------------------------
        // Overrides
        //--------------------------------------------------------------------------------

        protected override void OnValidate()
        {
            base.OnValidate();

            // Validate the TextEncoding
            if (TextEncoding != ActionTextEncoding.Binary)
            {
                try
                {
                    // Called only for the exception it throws on an unknown code page. Binary has
                    // no code page, so it is not checked.
                    ActionTextEncodingExtension.ToSystemTextEncoding(TextEncoding);
                }
                catch (Exception )
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_SaveFileAction_InvalidCodePage, DisplayName, (int)TextEncoding);
                }
            }

            try
            {
                // A null source surfaces as ArgumentNullException and gets the empty-source
                // message; anything else is wrapped with its own message.
                DataTarget.Validate(Source);
            }
            catch (ArgumentNullException )
            {
                throw new InvalidIntegrationActionException(Resources.Msg_SaveFileAction_SourceIsEmpty, DisplayName);
            }
            catch (Exception ex)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_SaveFileAction_InvalidSource, DisplayName, ex.Message);
            }

            // Ensure there is a save location
            if (FileTarget.IsPathNullOrWhiteSpace(File))
            {
                throw new InvalidIntegrationActionException(Resources.Msg_SaveFileAction_FilePathEmpty, DisplayName);
            }
            // The file-name check is skipped while the path still holds variables or the file
            // system is unresolved. Those parts are known only at run time, and OnRun validates
            // again after substitution.
            if ((!DynamicConcurrentDictionary.HasUnresolvedVariables(File.Path))
                && (File.FileSystem.IsUnresolvedFileSystem == false) // File not fully resolved, check parts
                && (Repository.Path.GetFileName(File.Path) == string.Empty))
            {
                // Handle the case of the path with no file name
                throw new InvalidIntegrationActionException(Resources.Msg_SaveFileAction_EmptyFileName, DisplayName);
            }
        }

        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            // Settings come from actionProperties, whose File is rewritten in place by the steps
            // below.
            SaveFileAction saveAction = actionProperties as SaveFileAction;

            // Resolve the internal path based on the data path
            saveAction.File.Path = actionContext.Variables.SubstituteTwice(saveAction.File.Path);
            // The file system is resolved only after the path variables are substituted. Any
            // variable still left afterwards stops the run.
            saveAction.File = saveAction.File.ResolveFileSystem(actionContext.Variables);

            // Check fully-resolved paths
            if (DynamicConcurrentDictionary.HasUnresolvedVariables(saveAction.File.Path))
            {
                throw new InvalidIntegrationActionException(Resources.Msg_Action_DestinationHasUnresolvedVariables, DisplayName, saveAction.File.Path);
            }

            // Fill in View folder if needed
            saveAction.File.Path = DetermineFolderLocation(saveAction.File, actionContext);   


            // Validate (always since we can have output folder, etc changes
            ValidateWritableRepositoryFile(saveAction.File, saveAction.DisplayName, saveAction.SaveMode, CancelToken);

            // Handle failed mode after validation
            if (saveAction.SaveMode == FileActionSaveMethod.Failed
                && saveAction.File.Exists)
            {
                // Checked after validation, so a bad folder or denied access is reported before an
                // existing file is.
                throw new ActionException(Resources.Msg_SaveFileAction_FailedIfFileExist, saveAction.DisplayName);
            }

            #region Handle file Tokenization & Make File Path Unique

            // Handle the trigger file mode by adding the serialized suffix
            FilePathRenameRecord filePathRecord = null;

            // Before renaming the file, we need to ensure this is not a file trigger action.  If it is, we need to acquire the token but 
            // not re-name the file.
            object fileToken = ResourceTokenManager.Instance.AcquireToken(
                                saveAction.File.Path, "FilePathResourceType: {C4AB9432-299F-4235-BB1B-EF5C0C6D6460}");

            // When a token was acquired and the file already exists or is reserved, the token is
            // released and the name used as is. Otherwise the token is kept in the record and
            // added to AcquiredTokenList below. With no token at all, naming falls to the save
            // mode.
            if (fileToken != null)
            {
                if (saveAction.File.File.ExistsOrReserved(CancelToken)) // Use the file task thread so that we can be cancelled out of a disconnected file share
                {
                    // This is a trigger file.  Since we are coming in this path, the triggersaveaction
                    // already determined the we do not overwrite, and that the suffix serilize mode is on.  
                    // So we simply use this file name.
                    ResourceTokenManager.Instance.ReleaseToken(fileToken);
                }
                else
                {
                    // Eventhough there is a path token, it was created by something else other than a TriggerSave
                    // action. So just use the saved path instaed.
                    filePathRecord = new FilePathRenameRecord(saveAction.File.Path, saveAction.File.Path, fileToken, 0);
                }
            }

            // Only SerializedSuffix and Timestamp produce a record; Overwrite, Append and Failed
            // keep the resolved path.
            if (filePathRecord == null)
            {
                // There is no token, meaning, this is not a trigger file, we will test the output modes normall and high perform the 
                // requested operation.

                if (saveAction.SaveMode == FileActionSaveMethod.SerializedSuffix)
                {
                    filePathRecord = FileUtility.CreateSerializedSuffixFileName(saveAction.File, CancelToken, actionContext.FileRenameIndexCache);
                }
                else if (saveAction.SaveMode == FileActionSaveMethod.Timestamp)
                {
                    filePathRecord = FileUtility.CreateTimeStampFileName(saveAction.File, CancelToken);
                }
            }

            if (filePathRecord != null)
            {
                // From here on, every write and every reported path uses the new name.
                saveAction.File.Path = filePathRecord.NewName;
                actionContext.AcquiredTokenList.Add(filePathRecord.NewFilePathToken);
            }

            #endregion

            #region Save Trigger File on this action
            // The file variables are published only when the internal flag exists and is true.
            // They reflect the final name, so "C:\Export\out.csv" gives FileName "out.csv",
            // FileNameWithoutExtension "out" and FileFolder "C:\Export\".
            if (Variables.Contains("%__internal_save_trigger_event_file_info__%") && Variables["%__internal_save_trigger_event_file_info__%"])
            {
                actionContext.Variables["FileName"] = System.IO.Path.GetFileName(saveAction.File.Path);
                actionContext.Variables["FileNameWithoutExtension"] = System.IO.Path.GetFileNameWithoutExtension(Repository.Path.GetFileName(saveAction.File.Path));
                actionContext.Variables["FilePath"] = saveAction.File.Path;
                actionContext.Variables["FileFolder"] = Repository.Path.AppendDirectorySeparator(Repository.Path.GetDirectory(saveAction.File.Path));
            }
            #endregion Save Trigger File on this action

            #region Write the File
            // Started once before the first attempt, so LockedFileTimeout limits the total time
            // across all retries rather than each attempt.
            var lockedFileWatch = new Stopwatch();
            lockedFileWatch.Start();
            while (true)
            {
                // Now perform the requested operation
                // Using sstatic r/w so we can retry on lock and failure
                try
                {
                    // The source is read again on every retry.
                    byte[] dataBytes = saveAction.Source.IsText ? null : saveAction.Source.ToValueBytes(actionContext.Variables, CancelToken);

                    // Check to see if the action is converted data to string, vs. saving the original data
                    string outputDataString = null;
                    if (saveAction.Source.IsText)
                    {
                        string dataToSave = saveAction.Source.DataSystem.ToStringValue(actionContext.Variables, 0, CancelToken);
                        // A text result that substitutes to a byte[] is treated as binary data.
                        // The string form is saved only when it does not.
                        dataBytes = (actionContext.Variables as VariableDictionary).SubstituteToObjectValue(dataToSave) as byte[];
                        if (dataBytes == null)
                        {
                            // We have a text string which is not from a character only data source.  As a result we save it as
                            // returned by the ToStringValue function.  This was added for data sources like database results that need to be
                            // converted to a string, but saved as the string itself weithout conversion.
                            outputDataString = saveAction.Source.ToStringValue(actionContext.Variables, CancelToken);
                        }
                    }


                    // Handling of the binary format option
                    if (saveAction.TextEncoding == ActionTextEncoding.Binary)
                    {
                        // We are a binary save mode, so we are trying to write the original bytes
                        if (dataBytes != null)
                        {
                            // Of data was originaly bytes, or a conversion was made to bytes, we write them
                            saveAction.WriteBinaryFile(dataBytes, saveAction.SaveMode, CancelToken);
                        }
                        else if (outputDataString != null)
                        {
                            // We have a string, from a source that was not character data, like
                            // an SqlDataReader, and expect to save that as a string eventhough we
                            // are binary save mode
                            if (saveAction.Source.DataSystem is FileDataSystem)
                            {
                                // Save it in the same encoding the file was read into
                                saveAction.WriteTextFile(outputDataString, ((FileDataSystem)saveAction.Source.DataSystem).Encoding, saveAction.SaveMode, CancelToken);
                            }
                            else
                            {
                                // Otherwise write it as Unicode (.Net String Encoding)
                                saveAction.WriteTextFile(outputDataString, ActionTextEncoding.UnicodeUTF16, saveAction.SaveMode, CancelToken);
                            }
                        }
                    }
                    else if (outputDataString != null)
                    {
                        // Otherwise we write the contents using the defined encoding 
                        // for our output
                        saveAction.WriteTextFile(outputDataString, saveAction.TextEncoding, saveAction.SaveMode, CancelToken);
                    }
                    else if (dataBytes != null)
                    {
                        // We save back a text file, from a binary source
                        // we will try to use the Text setting - the one they 
                        // selected in the save
                        // Since there is a conversion there, we see if it works. 
                        // If it does, we convert the binary to string and then use 
                        // the writetextfile to save it back

                        string outputBinaryTextData = null;
                        try
                        {
                            Encoding writeEncoding = saveAction.TextEncoding.ToSystemTextEncoding();
                            outputBinaryTextData = writeEncoding.GetString(dataBytes);
                        }
                        catch (Exception exTextConvert)
                        {
                            // Cancellation takes precedence over the conversion error.
                            CancelToken.ThrowIfCancellationRequested();

                            // Any write error here is swallowed, so the conversion failure below
                            // is what gets reported, even if the raw bytes were written.
                            try
                            {
                                // Save it back if it does not work
                                saveAction.WriteBinaryFile(dataBytes, saveAction.SaveMode, CancelToken);
                            }
                            catch
                            {

                            }
                            throw new InvalidIntegrationActionException(Resources.Msg_SaveFileAction_BinaryToTextEncoding_ConverstionFailure, saveAction.TextEncoding.ToCodePage(), saveAction.File.Path, exTextConvert.Message);
                        }

                        if (outputBinaryTextData != null)
                        {
                            saveAction.WriteTextFile(outputBinaryTextData, saveAction.TextEncoding, saveAction.SaveMode, CancelToken);
                        }
                    }
                      
                }
                catch (IOException ex)
                {
                    // Only lock-out IOExceptions are retried; any other IO error ends the run
                    // unchanged.
                    if (!ex.IsFileLockedOut())
                    {
                        throw;
                    }

                    // Locked out file, retry if not over time limit for timeout.
                    if (saveAction.SaveMode == FileActionSaveMethod.SerializedSuffix)
                    {
                        /* With a serialized suffix, a locked file is not retried under the same name,
                         * so we do not wait for the timeout here and report the lock at once. */
                        throw;
                    }
                    else if (lockedFileWatch.ElapsedMilliseconds > saveAction.LockedFileTimeout)
                    {
                        // With the default 30000 ms and 300 ms waits, this is reached after
                        // roughly 100 locked attempts.
                        throw new Exception(string.Format(Resources.Msg_SaveFileAction_TimeoutLockedOutFile, saveAction.File.Path));
                    }

                    // Wait and retry
                    CancelToken.WaitHandle.WaitOne(300);
                    // Retries from the top after the wait, rebuilding the data.
                    continue;
                }

                // Reached only after a write that did not hit a lock, so the steps below report
                // the path.
                break;
            }
            #endregion

            // Increment the serialized suffix suffix index if used
            if (saveAction.SaveMode == FileActionSaveMethod.SerializedSuffix 
                && filePathRecord != null
                && filePathRecord.IsRenamed)
            {
                // The cache only advances when the record says a new name was used, so an
                // unchanged path consumes no index.
                FileUtility.IncrementFileRenameIndexCache(actionContext.FileRenameIndexCache, filePathRecord);
            }

            // Save to variable if required
            if (!string.IsNullOrWhiteSpace(saveAction.PathVariableName))
            {
                actionContext.Variables[saveAction.PathVariableName] = saveAction.File.Path;
            }
            // The final path is always stored on the variables and the response; the named
            // variable is set only when a name is given.
            actionContext.Variables[VariableNames.SavedFilePath] = saveAction.File.Path;
            actionContext.Response.Result.Properties[VariableNames.SavedFilePath] = saveAction.File.Path;
            WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_SaveFileAction_Save, saveAction.DisplayName, saveAction.File.Path);
            return base.OnRun(actionContext, actionProperties);
        }

        public override List<VariableInfo> GetOutputVariableInfoList(bool unconditional)
        {
            List<VariableInfo> outputList = base.GetOutputVariableInfoList(false);

            // Add file path variable as data
            if (!string.IsNullOrWhiteSpace(PathVariableName))
            {
                // The named variable is listed only when a name is set. FilePath is always listed,
                // with a null value when File is null.
                outputList.Add(new VariableInfo(PathVariableName, typeof(string), null));
            }

            // Also add as FilePath variable regardless of name set, as it we do not need seperate properties for this in the object
            // and it inherits non IFile, so it simplified the logic
            outputList.Add(new VariableInfo("FilePath", typeof(string), (File != null) ? File.Path : null));

            return outputList;
        }

        //--------------------------------------------------------------------------------
        // Local Functions
        //--------------------------------------------------------------------------------

        /// <summary>
        /// Write binary file
        /// </summary>
        /// <param name="dataBytes"></param>
        private void WriteBinaryFile(byte[] dataBytes, FileActionSaveMethod saveMode, CancellationToken cancelToken)
        {
            // Append adds to an existing file; every other mode replaces the whole content of the
            // target path.
            if (SaveMode == FileActionSaveMethod.Append)
            {
                File.File.AppendBytes(dataBytes, cancelToken);
            }
            else
            {
                File.File.WriteAllBytes(dataBytes, cancelToken);
            }
        }

        /// <summary>
        /// Write the string to the file, saving in the deisred
        /// codepage, or Utf16 if Unicode is selected
        /// </summary>
        /// <param name="dataString"></param>
        private void WriteTextFile(string dataString, ActionTextEncoding actionTextEncoding, FileActionSaveMethod saveMode, CancellationToken cancelToken)
        {
            // Throws for an encoding with no system equivalent. OnValidate tests the same
            // conversion up front only for non-binary settings.
            Encoding writeEncoding = actionTextEncoding.ToSystemTextEncoding();
            if (SaveMode == FileActionSaveMethod.Append)
            {
                File.File.AppendText(dataString, writeEncoding, CancelToken);
            }
            else
            {
                File.File.WriteAllText(dataString, writeEncoding, CancelToken);
            }
        }

        //--------------------------------------------------------------------------------
        // InitializeProperties
        //--------------------------------------------------------------------------------

        public void InitializeProperties_SaveFileAction()
        {
            // Name must be set before TypeName, which is derived from it.
            Name = Resources.DefaultValue_SaveFileAction_Name;
            Source = new DataTarget();
            // These defaults must match the DefaultValue attributes below. XmlSerializer omits an
            // attribute equal to its DefaultValue when writing, and on reading the constructor
            // value is what stands in.
            TextEncoding = ActionTextEncoding.UnicodeUTF8;
            SaveMode = FileActionSaveMethod.SerializedSuffix;
            File = new FileTarget();

            // Milliseconds, so 30 seconds of lock-out retries.
            LockedFileTimeout = 30000;
            TypeName = MakeActionTypeName(Name);
        }

        [XmlElement]
        public DataTarget Source
        { get; set; }

        [XmlAttribute]
        [DefaultValue(ActionTextEncoding.UnicodeUTF8)]
        public ActionTextEncoding TextEncoding
        { get; set; }

        [XmlAttribute]
        [DefaultValue(FileActionSaveMethod.SerializedSuffix)]
        public FileActionSaveMethod SaveMode
        { get; set; }

        [XmlElement]
        public FileTarget File
        { get; set; }

        [XmlAttribute]
        [DefaultValue(30000)]
        public int LockedFileTimeout
        { get; set; }

        [DefaultValue("")]
        [XmlAttribute]
        public string PathVariableName { get; set; }
    }
}
