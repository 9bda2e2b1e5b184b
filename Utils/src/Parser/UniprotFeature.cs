namespace Utils.Parser
{
	/// <summary>
	/// One sequence feature of a UniProt entry: where it begins and ends in the sequence, and what
	/// it is. As text its parts are joined by commas.
	/// </summary>
	public class UniprotFeature
	{
		public string FeatureBegin { get; set; }
		public string FeatureEnd { get; set; }
		public string FeatureDescription { get; set; }

		public override string ToString() => FeatureBegin + "," + FeatureEnd + "," + FeatureDescription;

		/// <summary>
		/// Reads the text that ToString writes; null where it has fewer than three parts.
		/// </summary>
		public static UniprotFeature Parse(string s)
		{
			string[] parts = s.Split(new[] {','}, 3);
			if (parts.Length < 3) return null;
			return new UniprotFeature {FeatureBegin = parts[0], FeatureEnd = parts[1], FeatureDescription = parts[2]};
		}
	}
}
