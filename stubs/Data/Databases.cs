// Stand-in for the maker's Seagull.Data library (SQL parsing): enough of a SELECT parser to split a
// statement round its top-level WHERE clause, so that DatabaseInterface.CreateSelectStatement can
// put further WHERE terms in front of the existing ones.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Seagull.Data.Databases
{
    public enum DatabaseType
    {
        MySQL,
        Text
    }

    public enum DbOperator
    {
        EqualTo,
        GreaterThan,
        GreaterThanOrEqualTo
    }

    /// <summary>How a WHERE term joins the term after it.</summary>
    public enum LogicalOperator
    {
        And,
        Or
    }

    /// <summary>A SELECT statement cut into the part before WHERE, its WHERE terms, and the rest.</summary>
    public class SqlParserComponents
    {
        public SqlParserComponents(string command, DbConnection dbConnection, DatabaseType databaseType,
            string fieldStartQuote, string fieldEndQuote, string dataStartQuote, string dataEndQuote, bool isCustom)
        {
            Command = command ?? string.Empty;
            Head = Command;
            Tail = string.Empty;
        }

        public List<QueryData> Queries { get; } = new List<QueryData>();

        internal string Command { get; private set; }
        internal string Head { get; set; }
        internal string Tail { get; set; }
    }

    /// <summary>One WHERE term: a field compared with a value, or (when parsed) the original text.</summary>
    public class QueryData
    {
        private static readonly string[] _operatorTexts = { "=", ">", ">=" };

        public QueryData(string openParenthesis, string closeParenthesis, FieldName field, string fieldFunction, DbOperator dbOperator, LogicalOperator logicalOperator)
        {
            OpenParenthesis = openParenthesis;
            CloseParenthesis = closeParenthesis;
            Field = field;
            Operator = dbOperator;
            LogicalOperator = logicalOperator;
        }

        internal QueryData(string text)
            : this("(", ")", null, string.Empty, DbOperator.EqualTo, LogicalOperator.And)
        {
            Criteria = text;
        }

        public void SetCriteria(string criteria)
        {
            Criteria = criteria;
        }

        internal string OpenParenthesis { get; private set; }
        internal string CloseParenthesis { get; private set; }
        internal FieldName Field { get; private set; }
        internal DbOperator Operator { get; private set; }
        internal LogicalOperator LogicalOperator { get; private set; }
        internal string Criteria { get; private set; }
        internal string OperatorText { get { return _operatorTexts[(int)Operator]; } }
    }

    public static class DatabaseFactory
    {
        public static SqlDatabase CreateDatabase(DatabaseType databaseType)
        {
            return new SqlDatabase();
        }
    }

    public class SqlDatabase
    {
        private static readonly Regex _tailKeywords = new Regex(@"\b(GROUP\s+BY|HAVING|ORDER\s+BY|LIMIT|UNION|FOR\s+UPDATE)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Splits a SELECT at its top-level WHERE (words inside quotes or parentheses are skipped);
        /// the existing WHERE condition becomes one term. False for anything but a SELECT.
        /// </summary>
        public bool ParseSelectStatement(SqlParserComponents components, out Exception exception)
        {
            exception = null;
            string command = components.Command.Trim().TrimEnd(';');
            string masked = Mask(command);
            if (!Regex.IsMatch(masked, @"^SELECT\b", RegexOptions.IgnoreCase))
            {
                exception = new NotSupportedException("Only SELECT statements can be parsed.");
                return false;
            }

            var tail = _tailKeywords.Match(masked);
            int tailStart = tail.Success ? tail.Index : command.Length;
            var where = new Regex(@"\bWHERE\b", RegexOptions.IgnoreCase).Match(masked.Substring(0, tailStart));

            components.Head = command.Substring(0, where.Success ? where.Index : tailStart).TrimEnd();
            components.Tail = command.Substring(tailStart).Trim();
            components.Queries.Clear();
            if (where.Success)
            {
                components.Queries.Add(new QueryData(command.Substring(where.Index + where.Length, tailStart - where.Index - where.Length).Trim()));
            }
            return true;
        }

        /// <summary>Blanks out quoted text and anything inside parentheses, keeping positions.</summary>
        private static string Mask(string sql)
        {
            var masked = new StringBuilder(sql);
            char quote = '\0';
            int depth = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                bool hidden = quote != '\0' || depth > 0;
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (c == '\'' || c == '"' || c == '`')
                {
                    quote = c;
                }
                else if (c == '(')
                {
                    depth++;
                }
                else if (c == ')')
                {
                    depth--;
                }
                if (hidden || quote != '\0')
                {
                    masked[i] = ' ';
                }
            }
            return masked.ToString();
        }
    }

    public static class DatabaseParser
    {
        /// <summary>Reads "column", "table.column" or "schema.table.column", with or without quotes.</summary>
        public static bool ParseFieldName(string text, string fieldStartQuote, string fieldEndQuote, out FieldName fieldName)
        {
            fieldName = null;
            var parts = new List<string>();
            var part = new StringBuilder();
            bool quoted = false;
            foreach (char c in text ?? string.Empty)
            {
                if (!quoted && fieldStartQuote.IndexOf(c) >= 0)
                {
                    quoted = true;
                }
                else if (quoted && fieldEndQuote.IndexOf(c) >= 0)
                {
                    quoted = false;
                }
                else if (!quoted && c == '.')
                {
                    parts.Add(part.ToString());
                    part.Clear();
                }
                else
                {
                    part.Append(c);
                }
            }
            parts.Add(part.ToString());

            if (parts.Count > 3 || parts.Any(string.IsNullOrWhiteSpace))
            {
                return false;
            }
            parts.InsertRange(0, Enumerable.Repeat(string.Empty, 3 - parts.Count));
            fieldName = new FieldName(parts[0], parts[1], parts[2], fieldStartQuote, fieldEndQuote);
            return true;
        }
    }
}
