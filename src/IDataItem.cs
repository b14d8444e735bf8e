/*
 * Models a data payload held either as a string Value or as raw ValueBytes, and turns it into
 * strings or bytes, with optional variable substitution at level 0, 1 or 2. FileDataSystem fills
 * the same members from a file instead, reading text or bytes depending on its Encoding. Its
 * overrides resolve the file system and path against a variable dictionary before reading.
 * Validation checks the file only once its path and file system no longer contain unresolved
 * variables.
 */
using System.Xml.Serialization;
using System.ComponentModel;
using System;
using Seagull.Framework.Logging;
using Seagull.Framework.Serialization;
using Seagull.Framework.Collections;
using Seagull.Repository;
using System.Threading;
using Seagull.Integrations.Properties;
using Seagull.Repository.Exceptions;
using Seagull.Repository.FileTargets;

namespace Seagull.Integrations
{
    [Serializable]
    public class DataSystem
    {
        public virtual void Validate()
        {
            // An empty Value counts as missing, so Value "" with null ValueBytes fails as empty
            // data.
            if (string.IsNullOrEmpty(Value) && ValueBytes == null)
                throw new InvalidIntegrationActionException(Resources.Msg_DataSystem_EmptyData);

            // Having both forms set is rejected too, so exactly one of them must carry the data.
            if (!string.IsNullOrEmpty(Value) && ValueBytes != null)
                throw new InvalidIntegrationActionException(Resources.Msg_DataSystem_InvalidData);
        }

        [DefaultValue(null)]
        [XmlIgnore]
        public virtual byte[] ValueBytes { get; set; }

        [XmlIgnore]
        public virtual SerializableString Value { get; set; }

        public virtual string ToStringValue(VariableDictionary variableDictionary, int variableSubstituteLevel, CancellationToken cancelToken)
        {
            // Level 0 returns the raw value, 1 applies Substitute once, 2 applies SubstituteTwice;
            // anything else throws.
            if (variableSubstituteLevel < 0 || variableSubstituteLevel > 2)
                throw new ArgumentOutOfRangeException("variableSubstituteLevel");

            string valueString = Value;
            // A null dictionary or an empty value skips substitution, whatever the level.
            if (variableDictionary != null && variableSubstituteLevel > 0 && !string.IsNullOrEmpty(valueString))
            {
                if (variableSubstituteLevel == 1)
                    return variableDictionary.Substitute(valueString);
                else
                    return variableDictionary.SubstituteTwice(valueString);
            }

            return valueString;
        }

        public virtual byte[] ToStringValueBytes(System.Text.Encoding encoding, VariableDictionary variableDictionary, int variableSubstituteLevel, CancellationToken cancelToken)
        {
            if (encoding == null)
                throw new ArgumentNullException("encoding");

            string val = ToStringValue(variableDictionary, variableSubstituteLevel, cancelToken) ;
            
            // An empty result gives null rather than an empty array.
            if (string.IsNullOrEmpty(val))
                return null;

            return encoding.GetBytes(val);
        }

        public virtual byte[] ToStringValueBytes(System.Text.Encoding encoding, CancellationToken cancelToken)
        {
            // With a null dictionary the level 1 request does no substitution, so this returns the
            // raw Value encoded.
            return this.ToStringValueBytes(encoding, null, 1, cancelToken);
        }

        public virtual byte[] ToValueBytes(VariableDictionary variableDictionary, CancellationToken cancelToken)
        {
            // The base form ignores both arguments and returns the stored bytes.
            return ValueBytes;
        }
    }

    [Serializable]
    public class FileDataSystem : DataSystem
    {
        [XmlIgnore]
        public bool IsBinary { get { return Encoding == ActionTextEncoding.Binary; } }

        [XmlIgnore]
        public bool IsText { get { return !IsBinary; } }

        [XmlIgnore]
        public override byte[] ValueBytes
        {
            get
            {
                // Reads the whole file on every get, using File.Path as stored with no variable
                // substitution; text-mode files return null here.
                if (File != null && !string.IsNullOrWhiteSpace(File.Path) && IsBinary)
                {
                    if (File.File != null)
                        return File.File.ReadAllBytes(File.CancelToken);
                }

                return null;
            }

            set
            {
                throw new InvalidOperationException("Set 'ValueByates' is not supported in FileDataSystem");
            }
        }

        [XmlIgnore]
        public override SerializableString Value
        {
            get
            {
                // Mirror of ValueBytes: returns text only when the encoding is not Binary, decoded
                // with that encoding.
                if (File != null && !string.IsNullOrWhiteSpace(File.Path) && IsText)
                {
                    if (File.File != null)
                        return File.File.ReadAllText(Encoding.ToSystemTextEncoding(), File.CancelToken, true);
                }

                return null;
            }

            set
            {
                throw new InvalidOperationException("Set 'Value' is not supported in FileDataSystem");
            }
        }

        public FileDataSystem()
        {
            File = new FileTarget();
            Encoding = ActionTextEncoding.UnicodeUTF8;
        }
        
        public FileDataSystem(string path, ActionTextEncoding encoding = ActionTextEncoding.UnicodeUTF8)
        {
            File = new FileTarget()
            {
                Path = path
            };

            Encoding = encoding;
        }

        [XmlElement]
        public FileTarget File { get; set; }

        [XmlAttribute]
        [DefaultValue(ActionTextEncoding.UnicodeUTF8)]
        public ActionTextEncoding Encoding { get; set; }

        public override void Validate()
        {
            //Validate
            if (File == null || string.IsNullOrWhiteSpace(File.Path))
                throw new InvalidIntegrationActionException(Resources.Msg_DataSystem_FilePathIsEmpty);

            // The existence check runs only when both the path and the file system are resolved;
            // otherwise it waits until run time.
            if (VariableDictionary.HasUnresolvedVariables(File.Path) == false &&
                File.FileSystem.IsUnresolvedFileSystem == false &&
                File.Exists == false)
                throw new RepositoryFileNotFoundException(string.Format(Resources.Msg_DataSystem_FileNotFound, File.Path));

            if (IsText)
            {
                try
                {
                    // Called only for its exception: an unsupported code page surfaces here as a
                    // validation error instead of later during a read.
                    Encoding.ToSystemTextEncoding();
                }
                catch (Exception e)
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_TextEncoding_Unsupported_CodePage, Encoding, e.Message);
                }
            }
        }

        /// <summary>
        /// Applies a single Substitute, and only when the path contains variables.
        /// </summary>
        public string ResolveFilePath(VariableDictionary variableDictionary)
        {
            var filePath = File.Path;
            if (DynamicConcurrentDictionary.HasUnresolvedVariables(filePath))
                filePath = variableDictionary.Substitute(filePath);

            return filePath;
        }

        #region Override impelementations
        /// <summary>
        /// Resolves the file system and path against the dictionary, then reads the text and
        /// applies the same level rules as the base; a binary file yields null.
        /// </summary>
        public override string ToStringValue(VariableDictionary variableDictionary, int variableSubstituteLevel, CancellationToken cancelToken)
        {
            // Resolve file target
            FileTarget file = File.ResolveFileSystem(variableDictionary);
            file.Path = ResolveFilePath(variableDictionary);
            file.CancelToken = cancelToken;

            if (file != null && !string.IsNullOrWhiteSpace(file.Path) && IsText)
            {
                if (file.File != null)
                {
                    string valueString = file.File.ReadAllText(Encoding.ToSystemTextEncoding(), cancelToken, true);

                    if (variableDictionary != null && variableSubstituteLevel > 0 && !string.IsNullOrEmpty(valueString))
                    {
                        if (variableSubstituteLevel == 1)
                            return variableDictionary.Substitute(valueString);
                        else
                            return variableDictionary.SubstituteTwice(valueString);
                    }

                    return valueString;
                }
            }

            return null;
        }

        /// <summary>
        /// Binary counterpart of ToStringValue: resolves path and file system the same way and
        /// returns the file's bytes, or null for a text file.
        /// </summary>
        public override byte[] ToValueBytes(VariableDictionary variableDictionary, CancellationToken cancelToken)
        {
            var path = File.Path;
            var file = File.ResolveFileSystem(variableDictionary);
            if (DynamicConcurrentDictionary.HasUnresolvedVariables(path))
                file.Path = variableDictionary.Substitute(path);

            file.CancelToken = cancelToken;
            if (file != null && !string.IsNullOrWhiteSpace(file.Path) && IsBinary)
            {
                if (file.File != null)
                    return file.File.ReadAllBytes(cancelToken);
            }

            return null;
        }
        #endregion
    }    
}
