/*
 * Builds a DataSet that can also render its first table as delimited or fixed-width text. The text
 * settings are kept in XML-ignored properties. ToString picks a separator from Delimitation and
 * hands off to GenerateRecordString or GenerateRecordStringWithFieldWidth, and CSV quoting goes
 * through ProcessCommaAndQuote. Clone and Copy hide the DataSet versions so that these settings
 * travel with the copy. The ToXML/FromXML round trip carries only data and schema, not the
 * settings. Only Tables[0] is ever rendered.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Seagull.Data.TextFileClient;

namespace Seagull.Integrations
{
    #region public class DbRecordSet
    /// <summary>
    /// 資料表結果集資料，繼承自 System.Data.DataSet。
    /// </summary>
    [Serializable]
    public class DbRecordSet : DataSet
    {
        #region 方法
        /// <summary>
        /// 將目前物件產生為 XML 字串。
        /// </summary>
        /// <returns>產生的 XML 字串。</returns>
        public string ToXML()
        {
            return base.GetXml();
        }
        /// <summary>
        /// 將 XML 字串轉換成目前物件。
        /// </summary>
        /// <param name="xml">XML 字串。</param>
        /// <returns>轉換後的新物件。</returns>
        public static DbRecordSet FromXML(string xml)
        {
            //產生新物件。
            DbRecordSet result = new DbRecordSet();

            //設定關連式結構描述。
            result.ReadXml(new StringReader(xml));

            //回覆新物件。
            return result;
        }
        #endregion

        #region 屬性
        /// <summary>
        /// 取得或設定欄位分隔的方式。
        /// </summary>
        [XmlIgnore]
        public DelimitationType Delimitation { get; set; }

        /// <summary>
        /// 取得或設定用來區隔欄位之間的分隔字元。
        /// </summary>
        [XmlIgnore]
        public char Delimiter { get; set; }

        /// <summary>
        /// 取得或設定檔案是否用第一個資料筆做為欄位名稱。
        /// </summary>
        [XmlIgnore]
        public bool FirstRecordIsHeader { get; set; }

        /// <summary>
        /// 取得或設定 FixedWidth 模式時，每個欄位的長度。
        /// </summary>
        [XmlIgnore]
        public List<int> FieldWidth { get; set; }
        #endregion

        #region 建構函數
        /// <summary>
        /// 沒有參數的建構函數。
        /// </summary>
        public DbRecordSet()
            : base()
        {
            // Defaults to comma-separated text with a header line. Delimiter and FieldWidth keep
            // their type defaults ('\0' and null) until set.
            this.Delimitation = DelimitationType.Comma;
            this.FirstRecordIsHeader = true;
        }
        #endregion

        #region 方法
        /// <summary>
        /// 依照屬性產生字串。
        /// </summary>
        /// <returns>產生的字串。</returns>
        public override string ToString()
        {
            // Comma and both CSV variants share ','. GenerateRecordString tells them apart by how
            // it quotes.
            switch (this.Delimitation)
            {
                case DelimitationType.Comma:
                case DelimitationType.CsvNoQuotes:
                case DelimitationType.CsvQuotes:
                    return GenerateRecordString(',');

                case DelimitationType.Tab:
                    return GenerateRecordString('\t');

                case DelimitationType.Custom:
                    // Custom is the only mode that reads the Delimiter property.
                    return GenerateRecordString(this.Delimiter);

                case DelimitationType.FixedWidth:
                    return GenerateRecordStringWithFieldWidth();

                default:
                    // Unknown enum values fall back to plain comma output.
                    return GenerateRecordString(',');
            }
        }

        /// <summary>
        /// 建立目前執行個體的複本。
        /// </summary>
        /// <returns>複製產生的新 DbRecordSet。</returns>
        public new DbRecordSet Clone()
        {
            // DataSet.Clone copies the schema without rows. The text settings are not part of the
            // schema, so they are copied explicitly.
            DbRecordSet target = (DbRecordSet)base.Clone();
            this.CopyDelimitationSettingTo(target);
            return target;
        }

        /// <summary>
        /// 從目前的執行個體複製資料表結構描述與資料到新 DbRecordSet 中。
        /// </summary>
        /// <returns>一個新的 DataSet 物件，他是目前的執行個體結構描述與資料的複本。</returns>
        public new DbRecordSet Copy()
        {
            // Unlike Clone, Copy also carries the rows. The settings still need copying.
            DbRecordSet target = (DbRecordSet)base.Copy();
            this.CopyDelimitationSettingTo(target);
            return target;
        }

        /// <summary>
        /// 複製分隔方式、分隔字元、欄位長度與標題列屬性設定。
        /// </summary>
        /// <param name="target">複製目標 DbRecordSet。</param>
        private void CopyDelimitationSettingTo(DbRecordSet target)
        {
            target.Delimitation = this.Delimitation;
            target.Delimiter = this.Delimiter;
            // The FieldWidth list is shared by reference, so editing it through one record set
            // changes the other.
            target.FieldWidth = this.FieldWidth;
            target.FirstRecordIsHeader = this.FirstRecordIsHeader;
        }

        /// <summary>
        /// 產生記錄字串。
        /// </summary>
        /// <param name="delimiter">分隔字元。</param>
        /// <returns>產生的記錄組合字串。</returns>
        private string GenerateRecordString(char delimiter)
        {
            //檢查表格資料。
            if (this.Tables == null || Tables.Count == 0)
                return string.Empty;

            //檢查表格欄位。
            if (Tables[0].Columns == null || Tables[0].Columns.Count == 0)
                return string.Empty;

            //先產生字串（記錄）的 StringBuilder。
            StringBuilder record = new StringBuilder();

            //判斷是否需處理逗號與雙引號。
            bool doCsv = (Delimitation == DelimitationType.CsvQuotes
                     || Delimitation == DelimitationType.Comma);

            // CsvQuotes wraps every header and data field in quotes. Comma quotes a field only
            // when it needs it. CsvNoQuotes leaves doCsv false, so values are written raw, even
            // when they contain commas.
            bool quotedFirstRec = Delimitation == DelimitationType.CsvQuotes;

            //如果第一個資料記錄是欄位名稱。
            if (this.FirstRecordIsHeader)
            {
                //檢查每個欄位（含處理雙引號與逗號）。
                foreach (DataColumn column in this.Tables[0].Columns)
                {
                    // The separator is placed between header names, never before the first.
                    if (record.Length != 0)
                        record.Append(delimiter);

                    if (doCsv)
                        record.Append(ProcessCommaAndQuote(column.ColumnName, quotedFirstRec));
                    else
                        record.Append(column.ColumnName);
                }
                //換下一行（必須於字串產生後，新增檔案時才不會多空一行）。
                record.AppendLine();
            }
            //檢查每一個資料記錄。
            foreach (DataRow row in this.Tables[0].Rows)
            {
                //資料記錄字串的 StringBuilder。
                StringBuilder rowString = new StringBuilder();
                //檢查資料記錄的每一個欄位。
                foreach (DataColumn column in this.Tables[0].Columns)
                {
                    // Data rows place the separator by column position instead of builder length.
                    if (column.Ordinal > 0)
                        rowString.Append(delimiter);

                    // A DBNull cell converts to an empty string, so nulls appear as empty fields.
                    if (doCsv)
                        rowString.Append(ProcessCommaAndQuote(row[column].ToString(), quotedFirstRec));
                    else
                        rowString.Append(row[column].ToString());
                }
                //換到下一行（必須於字串產生後，新增檔案時才不會多空一行）。
                record.AppendLine(rowString.ToString());
            }
            //回覆欄位值。
            return record.ToString();
        }

        /// <summary>
        /// 產生設定欄位長度的字串。
        /// </summary>
        /// <returns>產生的記錄組合字串。</returns>
        private string GenerateRecordStringWithFieldWidth()
        {
            //檢查表格資料。
            if (this.Tables == null || this.Tables.Count == 0)
                return string.Empty;

            //檢查表格欄位。
            if (this.Tables[0].Columns == null || this.Tables[0].Columns.Count == 0)
                return string.Empty;

            //檢查格式與欄位長度定義。
            if (this.Delimitation != DelimitationType.FixedWidth
             || this.FieldWidth == null || this.FieldWidth.Count == 0)
            {
                // Output is empty unless the mode is FixedWidth and at least one width is given,
                // so this path only produces text when reached from ToString's FixedWidth case.
                return string.Empty;
            }

            //先產生字串（記錄）的 StringBuilder。
            StringBuilder record = new StringBuilder();

            //如果第一個資料記錄是欄位名稱。
            string format;
            // The header line is padded with the same widths as the data, so the names line up
            // with the columns.
            if (this.FirstRecordIsHeader)
            {
                //檢查每個欄位。
                foreach (DataColumn column in Tables[0].Columns)
                {
                    if (column.Ordinal < this.FieldWidth.Count)
                    {
                        // Example: a width of 5 builds "{0,-5}", so "ab" becomes "ab   ".
                        // Alignment only pads, so longer values are not truncated.
                        format = string.Format("{{0,-{0}}}", this.FieldWidth[column.Ordinal]);
                        record.AppendFormat(format, column.ColumnName);
                    }
                    else
                    {
                        // Columns past the end of FieldWidth are written unpadded and run into the
                        // next column.
                        record.Append(column.ColumnName);
                    }
                }
                //換下一行（必須於字串產生後，新增檔案時才不會多空一行）。
                record.AppendLine();
            }
            //檢查每一個資料記錄。
            foreach (DataRow row in this.Tables[0].Rows)
            {
                //資料記錄字串的 StringBuilder。
                StringBuilder rowString = new StringBuilder();
                //檢查資料記錄的每一個欄位。
                foreach (DataColumn column in this.Tables[0].Columns)
                {
                    if (column.Ordinal < this.FieldWidth.Count)
                    {
                        format = string.Format("{{0,-{0}}}", this.FieldWidth[column.Ordinal]);
                        rowString.AppendFormat(format, row[column].ToString());
                    }
                    else
                    {
                        rowString.Append(row[column].ToString());
                    }
                }
                //換到下一行（必須於字串產生後，新增檔案時才不會多空一行）。
                record.AppendLine(rowString.ToString());
            }
            //回覆欄位值。
            return record.ToString();
        }

        /// <summary>
        /// 處理逗號與雙引號，當逗號與雙引號出現在字串中時需特別處理。
        /// </summary>
        /// <param name="stringIn">要檢查的字串。</param>
        /// <param name="forceQuote">即使沒有逗號與字元，仍強制使用雙引號括住。</param>
        /// <returns>回覆處理後的 string。</returns>
        private static string ProcessCommaAndQuote(string stringIn, bool forceQuote)
        {
            //處理字串。
            string stringOut = string.Empty;
            // A null or empty input stays empty and is quoted only when forced, which gives
            // "\"\"".
            if (!string.IsNullOrEmpty(stringIn))
            {
                //將雙引號更換為兩個連續雙引號。
                stringOut = stringIn.Replace("\"", "\"\"");

                //檢查是否有其他特殊字元（如逗號、雙引號、斷行字元），如果是則加上雙引號。
                Regex regex = new Regex("[\",\\r\\n]+");
                // When quoting is forced it is skipped here, so the value is not wrapped twice
                // below. Example: He said "hi" becomes He said ""hi"", which is then wrapped as
                // "He said ""hi""".
                if (regex.IsMatch(stringOut) && !forceQuote)
                {
                    //加上雙引號括起來。
                    stringOut = string.Format("\"{0}\"", stringOut);
                }
            }
            //強制使用雙引號時，一律加上雙引號括起來（含空字串）。
            if (forceQuote)
                return string.Format("\"{0}\"", stringOut);

            //回覆轉換後的值。
            return stringOut;
        }
        #endregion
    }
    #endregion
}
