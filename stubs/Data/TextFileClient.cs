// Stand-in for the maker's Seagull.Data library (text-file client): the connection string of a
// text-file database and an own reader for delimited, CSV and fixed-width files.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Seagull.Data.TextFileClient
{
    public enum DelimitationType
    {
        /// <summary>Comma separated; quoted fields are understood.</summary>
        Comma,
        CsvNoQuotes,
        CsvQuotes,
        Tab,
        /// <summary>Separated by TextFileDbConnectionStringBuilder.Delimiter.</summary>
        Custom,
        /// <summary>Fields cut by TextFileDbConnectionStringBuilder.FieldWidth.</summary>
        FixedWidth
    }

    /// <summary>
    /// "PathName=...;CodePage=...;Delimitation=...;Delimiter=...;FirstRecordIsHeader=...;FieldWidth=5,10,3".
    /// </summary>
    public class TextFileDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        public TextFileDbConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString ?? string.Empty;
        }

        public string PathName
        {
            get { return Get("PathName"); }
            set { this["PathName"] = value; }
        }

        /// <summary>0 (unset) reads with byte order mark detection and UTF-8 otherwise.</summary>
        public int CodePage
        {
            get { return string.IsNullOrEmpty(Get("CodePage")) ? 0 : int.Parse(Get("CodePage"), CultureInfo.InvariantCulture); }
            set { this["CodePage"] = value.ToString(CultureInfo.InvariantCulture); }
        }

        public DelimitationType Delimitation
        {
            get { return string.IsNullOrEmpty(Get("Delimitation")) ? DelimitationType.Comma : (DelimitationType)Enum.Parse(typeof(DelimitationType), Get("Delimitation"), true); }
            set { this["Delimitation"] = value.ToString(); }
        }

        public char Delimiter
        {
            get { return string.IsNullOrEmpty(Get("Delimiter")) ? ',' : Get("Delimiter")[0]; }
            set { this["Delimiter"] = value.ToString(); }
        }

        public bool FirstRecordIsHeader
        {
            get { return string.IsNullOrEmpty(Get("FirstRecordIsHeader")) || bool.Parse(Get("FirstRecordIsHeader")); }
            set { this["FirstRecordIsHeader"] = value.ToString(); }
        }

        public List<int> FieldWidth
        {
            get { return Get("FieldWidth").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(w => int.Parse(w, CultureInfo.InvariantCulture)).ToList(); }
            set { this["FieldWidth"] = string.Join(",", value ?? new List<int>()); }
        }

        private string Get(string key)
        {
            object value;
            return TryGetValue(key, out value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        }
    }

    /// <summary>Reads a text-file database into a table of text columns.</summary>
    internal static class TextFileReader
    {
        public static DataTable Read(TextFileDbConnectionStringBuilder settings)
        {
            string text;
            var encoding = settings.CodePage > 0 ? Encoding.GetEncoding(settings.CodePage) : Encoding.UTF8;
            using (var reader = new StreamReader(settings.PathName, encoding, true))
            {
                text = reader.ReadToEnd();
            }

            var records = Split(text, settings);
            var table = new DataTable("Table");
            int columns = records.Count == 0 ? 0 : records.Max(r => r.Count);
            for (int i = 0; i < columns; i++)
            {
                string name = settings.FirstRecordIsHeader && i < records[0].Count ? records[0][i].Trim() : string.Empty;
                table.Columns.Add(name.Length == 0 || table.Columns.Contains(name) ? "Field" + (i + 1) : name, typeof(string));
            }
            foreach (var record in records.Skip(settings.FirstRecordIsHeader ? 1 : 0))
            {
                table.Rows.Add(Enumerable.Range(0, columns).Select(i => (object)(i < record.Count ? record[i] : string.Empty)).ToArray());
            }
            table.AcceptChanges();
            return table;
        }

        private static List<List<string>> Split(string text, TextFileDbConnectionStringBuilder settings)
        {
            var delimitation = settings.Delimitation;
            if (delimitation == DelimitationType.Comma || delimitation == DelimitationType.CsvQuotes)
            {
                return SplitQuoted(text);
            }

            var lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None).Where(l => l.Length > 0);
            if (delimitation == DelimitationType.FixedWidth)
            {
                var widths = settings.FieldWidth;
                return lines.Select(line =>
                {
                    var fields = new List<string>();
                    for (int i = 0, start = 0; i < widths.Count && start < line.Length; start += widths[i++])
                    {
                        fields.Add(line.Substring(start, Math.Min(widths[i], line.Length - start)).Trim());
                    }
                    return fields;
                }).ToList();
            }

            char delimiter = delimitation == DelimitationType.Tab ? '\t' : delimitation == DelimitationType.Custom ? settings.Delimiter : ',';
            return lines.Select(line => line.Split(delimiter).ToList()).ToList();
        }

        /// <summary>CSV: a field in double quotes may hold commas, line breaks and doubled quotes.</summary>
        private static List<List<string>> SplitQuoted(string text)
        {
            var records = new List<List<string>>();
            var record = new List<string>();
            var field = new StringBuilder();
            bool quoted = false, fieldStarted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == '"')
                {
                    quoted = fieldStarted = true;
                }
                else if (c == ',')
                {
                    record.Add(field.ToString());
                    field.Clear();
                    fieldStarted = true;
                }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }
                    if (fieldStarted || field.Length > 0)
                    {
                        record.Add(field.ToString());
                        records.Add(record);
                    }
                    record = new List<string>();
                    field.Clear();
                    fieldStarted = false;
                }
                else
                {
                    field.Append(c);
                    fieldStarted = true;
                }
            }
            if (fieldStarted || field.Length > 0)
            {
                record.Add(field.ToString());
                records.Add(record);
            }
            return records;
        }
    }
}
