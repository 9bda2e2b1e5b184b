// Stand-in for System.Workflow.Activities.Rules.RuleValidation of Windows Workflow Foundation's
// rules engine, which Mono doesn't have: the type that rules are written against.
namespace System.Workflow.Activities.Rules
{
	public class RuleValidation
	{
		/// <param name="typeProvider">Not used by the stand-in; the rules find types by name.</param>
		public RuleValidation(Type thisType, object typeProvider)
		{
			ThisType = thisType;
		}

		public Type ThisType { get; }
	}
}
