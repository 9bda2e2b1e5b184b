// Stand-in for System.Workflow.Activities.Rules.Rule of Windows Workflow Foundation's rules engine,
// which Mono doesn't have: a condition with the actions run when it holds (Then) and when it
// doesn't (Else).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace System.Workflow.Activities.Rules
{
	public class Rule
	{
		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute]
		public int Priority { get; set; }

		[XmlAttribute]
		public bool Active { get; set; } = true;

		public string Condition { get; set; }

		[XmlElement("Then")]
		public List<string> ThenActions { get; set; } = new List<string>();

		[XmlElement("Else")]
		public List<string> ElseActions { get; set; } = new List<string>();

		/// <summary>
		/// The members of the object the rules run on that the condition reads.
		/// </summary>
		internal HashSet<string> ReadMembers()
		{
			HashSet<string> result = new HashSet<string>();
			foreach (Match m in Regex.Matches(Condition ?? "", @"\bthis\.(\w+)"))
			{
				result.Add(m.Groups[1].Value);
			}
			return result;
		}
	}
}
