/*
 * Records one file path change as an old and new path, plus an optional caller-supplied token and
 * serial number, all set only by the constructor.
 */
namespace Seagull.Integrations.Core
{
    public class FilePathRenameRecord
    {
        public FilePathRenameRecord(string oldFilePath, string newFilePath, object newFilePathToken = null, int serialNumber = 0)
        {
            this.OldName = oldFilePath;
            this.NewName = newFilePath;
            this.NewFilePathToken = newFilePathToken;
            this.SerialNumber = serialNumber;
        }

        public string OldName
        { get; private set; }

        public string NewName
        { get; private set; }

        public object NewFilePathToken
        { get; private set; }

        public int SerialNumber
        { get; private set; }

        public bool IsRenamed
        {
            get
            {
                // Compares with ordinal string equality, so a case-only change such as a.txt to
                // A.txt counts as renamed, while two null paths do not.
                return NewName != OldName;
            }
        }
    }
}
