using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using BasicLib.Forms.Table;
using BasicLib.Util;

namespace MaxQuant2.Table {
    /// <summary>
    /// Writes a table twice: as tab-separated text for the user, and row by row as serialized cell
    /// arrays, whose start positions GetFilePos gives, so that a viewer can read any row directly.
    /// With verbose column headers a second header line holds the column descriptions. A row is
    /// written when the next row is started or added, or at GetFilePos or Close, so that values
    /// set on it just after AddRow still reach the files; a row added again unchanged in object
    /// but with new values is written with the values it had when it was first added.
    /// </summary>
    public class DataTableWriterSerializer : IDataTable, ITable {
        private const string separator = "\t";

        private readonly StreamWriter writer;
        private readonly FileStream serStream;
        private readonly BinaryFormatter formatter = new BinaryFormatter();
        private readonly List<long> filePos = new List<long>();
        private readonly long startPos;
        private readonly bool verboseColumnHeaders;

        private readonly List<string> columnNames = new List<string>();
        private readonly List<string> columnDescriptions = new List<string>();
        private readonly Dictionary<string, int> nameMapping = new Dictionary<string, int>();

        private DataRow2 rowModel;
        private DataRow2 pendingRow;
        private object[] pendingValues;
        private bool first;

        public DataTableWriterSerializer(string txtPath, string serPath, bool verboseColumnHeaders)
            : this(txtPath, serPath, false, false, verboseColumnHeaders) {}

        /// <summary>
        /// When appending, the header is assumed to exist already and is not written again. With
        /// relativeFilePos the row positions count from where this writer starts in the serialized
        /// file, so that parts written separately can be joined later.
        /// </summary>
        public DataTableWriterSerializer(string txtPath, string serPath, bool append, bool relativeFilePos, bool verboseColumnHeaders) {
            writer = new StreamWriter(txtPath, append);
            serStream = new FileStream(serPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write);
            startPos = relativeFilePos ? serStream.Position : 0;
            first = !append;
            this.verboseColumnHeaders = verboseColumnHeaders;
        }

        public string Description { get; set; }

        public void AddColumn(string colName, int width, ColumnType columnType, string description, Visibility visibility) {
            nameMapping.Add(colName, columnNames.Count);
            columnNames.Add(colName);
            columnDescriptions.Add((description ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' '));
        }

        public void AddColumn(string colName, int width, ColumnType columnType, ColumnDescription description, Visibility visibility) {
            AddColumn(colName, width, columnType, description?.ToString(), visibility);
        }

        /// <summary>
        /// A single row object is reused and reset on each call, so a returned row must be added
        /// before the next NewRow.
        /// </summary>
        public DataRow2 NewRow() {
            WritePending();
            if (rowModel == null)
                rowModel = new DataRow2(columnNames.Count, nameMapping);
            for (int j = 0; j < rowModel.ItemArray.Length; j++)
                rowModel[j] = System.DBNull.Value;
            return rowModel;
        }

        public void AddRow(DataRow2 row) {
            if (pendingRow != null)
                Write(pendingRow == row ? pendingValues : pendingRow.ItemArray);
            pendingRow = row;
            pendingValues = (object[]) row.ItemArray.Clone();
        }

        private void WritePending() {
            if (pendingRow == null) return;
            Write(pendingRow.ItemArray);
            pendingRow = null;
        }

        private void Write(object[] values) {
            if (first) {
                writer.WriteLine(StringUtils.Concat(separator, columnNames));
                if (verboseColumnHeaders)
                    writer.WriteLine(StringUtils.Concat(separator, columnDescriptions));
                first = false;
            }
            string[] items = new string[columnNames.Count];
            for (int i = 0; i < items.Length; i++)
                items[i] = ToText(values[i]);
            writer.WriteLine(StringUtils.Concat(separator, items));
            filePos.Add(serStream.Position - startPos);
            formatter.Serialize(serStream, values.Clone());
        }

        /// <summary>
        /// Lists are written with their items separated by semicolons.
        /// </summary>
        private static string ToText(object value) {
            if (value is System.Collections.IEnumerable list && !(value is string)) {
                List<string> items = new List<string>();
                foreach (object o in list) items.Add(ToText(o));
                return StringUtils.Concat(";", items);
            }
            return value == null ? "" : value.ToString();
        }

        /// <summary>
        /// The start of each written row in the serialized file.
        /// </summary>
        public long[] GetFilePos() {
            WritePending();
            return filePos.ToArray();
        }

        /// <summary>
        /// No-op because written rows cannot be taken back.
        /// </summary>
        public void Clear() {}

        public void Close() {
            WritePending();
            writer.Close();
            serStream.Close();
        }
    }
}
