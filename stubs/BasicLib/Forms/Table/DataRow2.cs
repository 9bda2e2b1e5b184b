// Stand-in for BasicLib.Forms.Table.DataRow2 of the maker's library, which can't be had: one row of a
// table, its cells reached by column index or by column name.
using System;
using System.Collections.Generic;

namespace BasicLib.Forms.Table
{
	[Serializable]
	public class DataRow2
	{
		private readonly IDictionary<string, int> nameMapping;

		public object[] ItemArray { get; }

		public DataRow2(int columnCount, IDictionary<string, int> nameMapping)
		{
			ItemArray = new object[columnCount];
			for (int i = 0; i < columnCount; i++) ItemArray[i] = DBNull.Value;
			this.nameMapping = nameMapping;
		}

		public object this[int column]
		{
			get => ItemArray[column];
			set => ItemArray[column] = value;
		}

		/// <summary>
		/// A name that is no column of the table throws.
		/// </summary>
		public object this[string column]
		{
			get => ItemArray[IndexOf(column)];
			set => ItemArray[IndexOf(column)] = value;
		}

		private int IndexOf(string column)
		{
			if (!nameMapping.TryGetValue(column, out int index))
				throw new ArgumentException("There is no column '" + column + "'.");
			return index;
		}
	}
}
