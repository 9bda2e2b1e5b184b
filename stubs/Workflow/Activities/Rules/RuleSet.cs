// Stand-in for System.Workflow.Activities.Rules.RuleSet of Windows Workflow Foundation's rules
// engine, which Mono doesn't have: a set of rules run with forward chaining. Rules run from the
// highest priority down; where a rule's actions assign a member ("this.X = ...", or mark it with
// "Update(this.X)"), running goes back to the first rule, itself included, whose condition reads
// that member. "Halt" stops the run. Conditions and actions are C#-like text (see RuleEvaluator).
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace System.Workflow.Activities.Rules
{
	public class RuleSet
	{
		[XmlAttribute]
		public string Name { get; set; }

		[XmlElement("Rule")]
		public List<Rule> Rules { get; set; } = new List<Rule>();

		public void Execute(RuleExecution execution)
		{
			List<Rule> rules = Rules.Where(r => r.Active).OrderByDescending(r => r.Priority).ToList();
			int i = 0;
			while (i < rules.Count)
			{
				Rule rule = rules[i];
				bool condition = string.IsNullOrWhiteSpace(rule.Condition) ||
					(bool) new RuleEvaluator(rule.Condition, execution.ThisObject).Evaluate();
				HashSet<string> written = new HashSet<string>();
				foreach (string action in condition ? rule.ThenActions : rule.ElseActions)
				{
					if (action.Trim() == "Halt") return;
					Match update = Regex.Match(action, @"^\s*Update\(\s*this\.(\w+)\s*\)\s*$");
					if (update.Success)
					{
						written.Add(update.Groups[1].Value);
						continue;
					}
					string member = new RuleEvaluator(action, execution.ThisObject).Execute();
					if (member != null) written.Add(member);
				}
				int next = rules.FindIndex(r => r.ReadMembers().Overlaps(written));
				i = next >= 0 && next <= i ? next : i + 1;
			}
		}
	}
}
