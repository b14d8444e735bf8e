using System.Text;

namespace Seagull.Integrations.Utilities
{
    public static class FileHelper
    {
        /// <summary>
        /// Fills the wildcards of a destination name from a source name, as the COPY command does:
        /// name and extension are filled separately; "*" takes the rest of the source part, "?"
        /// the source character at its place, and any other character takes the place of one
        /// source character. "*.bak" with "a.txt" gives "a.bak"; "*" gives "a.txt". A name
        /// without wildcards is returned as it is.
        /// </summary>
        public static string ResolveDestFileWildcards(string sourceFileName, string destNamePattern)
        {
            if (destNamePattern == null || destNamePattern.IndexOfAny(new[] { '*', '?' }) < 0)
                return destNamePattern;

            int patternDot = destNamePattern.LastIndexOf('.');
            if (patternDot < 0)
                return ResolvePart(sourceFileName, destNamePattern);

            int sourceDot = sourceFileName.LastIndexOf('.');
            string sourceName = sourceDot < 0 ? sourceFileName : sourceFileName.Substring(0, sourceDot);
            string sourceExtension = sourceDot < 0 ? string.Empty : sourceFileName.Substring(sourceDot + 1);
            string name = ResolvePart(sourceName, destNamePattern.Substring(0, patternDot));
            string extension = ResolvePart(sourceExtension, destNamePattern.Substring(patternDot + 1));
            return extension.Length == 0 ? name : name + "." + extension;
        }

        private static string ResolvePart(string source, string pattern)
        {
            var result = new StringBuilder();
            int index = 0;
            foreach (char c in pattern)
            {
                if (c == '*')
                {
                    if (index < source.Length)
                        result.Append(source.Substring(index));
                    index = source.Length;
                }
                else
                {
                    if (c != '?')
                        result.Append(c);
                    else if (index < source.Length)
                        result.Append(source[index]);
                    index++;
                }
            }

            return result.ToString();
        }
    }
}

// Imported by FileUtility; nothing in it is used.
namespace Seagull.Integrations.Actions.Support { }
