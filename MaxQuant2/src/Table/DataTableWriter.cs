/*
 * Streams a table to a file as tab-separated text. A header line of column names is written before
 * the first row unless the file is opened for appending. All columns must be added before the
 * first NewRow call, since the single reused row is sized then. Each row is written inside AddRow
 * before the next NewRow resets it.
 */
using System.Collections.Generic;
using System.IO;
using BasicLib.Forms.Table;
using BasicLib.Util;

namespace MaxQuant2.Table {
    public class DataTableWriter : IDataTable, ITable {
        private const string separator = "\t";

        private readonly StreamWriter writer;

        private readonly List<string> columnNames = new List<string>();
        private readonly Dictionary<string, int> nameMapping = new Dictionary<string, int>();

        private DataRow2 rowModel;
        private string description;
        private bool first = true;

        /// <summary>
        /// In append mode first starts false, so no second header is written into the existing
        /// file.
        /// </summary>
        public DataTableWriter(string filePath, bool append) {
            this.writer = new StreamWriter(filePath, append);
            this.first = !append;
        }

        public DataTableWriter(string filePath) : this(filePath, false) {}

        public string Description {
            get { return this.description; }
            set { this.description = value; }
        }

        public void AddColumn(string colName, int width, ColumnType columnType, string description, Visibility visibility) {
            AddColumn(colName, width, columnType, new ColumnDescription(description), visibility);
        }

        public void AddColumn(string colName, int width, ColumnType columnType, ColumnDescription description, Visibility visibility) {
            // Dictionary.Add throws ArgumentException on a repeated column name; the stored
            // position fixes the column's place in every written line.
            nameMapping.Add(colName, columnNames.Count);
            columnNames.Add(colName);
        }

        /// <summary>
        /// The same row object is returned every time, with all cells reset to DBNull.Value; unset
        /// cells therefore write as empty strings, since DBNull.ToString returns an empty string.
        /// </summary>
        public DataRow2 NewRow() {
            if (rowModel == null)
                rowModel = new DataRow2(columnNames.Count, nameMapping);
            for (int j = 0; j < rowModel.ItemArray.Length; j++)
                rowModel[j] = System.DBNull.Value;
            return rowModel;
        }

        public void AddRow(DataRow2 row) {
            if (first) {
                WriteHeader();
                first = false;
            }
            WriteRow(row);
        }

        private void WriteRow(DataRow2 row) {
            string[] items = new string[columnNames.Count];
            for (int i = 0; i < items.Length; i++) {
                // Cells are written in column order using ToString.
                items[i] = row[i].ToString();
            }
            writer.WriteLine(StringUtils.Concat(separator, items));
        }

        private void WriteHeader() {
            string[] items = new string[columnNames.Count];
            for (int i = 0; i < columnNames.Count; i++) {
                items[i] = columnNames[i];
            }
            writer.WriteLine(StringUtils.Concat(separator, items));
        }

        /// <summary>
        /// Does nothing, so rows already written remain in the file.
        /// </summary>
        public void Clear() {}

        /// <summary>
        /// StreamWriter buffers output, so the file may lack its last rows until Close flushes and
        /// releases it.
        /// </summary>
        public void Close() {
            this.writer.Close();
        }
    }
}
