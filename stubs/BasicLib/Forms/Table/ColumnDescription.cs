// Stand-in for BasicLib.Forms.Table.ColumnDescription of the maker's library, which can't be had: the
// help text of a table column and the separator of its list values.
namespace BasicLib.Forms.Table
{
	public class ColumnDescription
	{
		public string Separator { get; }
		public string Description { get; }
		public string Details { get; }

		public ColumnDescription(string description) : this(null, description, null) { }

		public ColumnDescription(string separator, string description) : this(separator, description, null) { }

		public ColumnDescription(string separator, string description, string details)
		{
			Separator = separator;
			Description = description;
			Details = details;
		}

		/// <summary>
		/// The description followed by its details, each where given.
		/// </summary>
		public override string ToString()
		{
			if (string.IsNullOrEmpty(Details)) return Description ?? "";
			return string.IsNullOrEmpty(Description) ? Details : Description + "\n" + Details;
		}
	}
}
