// Stand-in for System.Workflow.Activities.Rules.RuleExecution of Windows Workflow Foundation's
// rules engine, which Mono doesn't have: one run of a rule set on an object of the validated type.
namespace System.Workflow.Activities.Rules
{
	public class RuleExecution
	{
		public RuleExecution(RuleValidation validation, object thisObject)
		{
			if (!validation.ThisType.IsInstanceOfType(thisObject))
			{
				throw new ArgumentException("The object is not of the type the rules were validated for.");
			}
			Validation = validation;
			ThisObject = thisObject;
		}

		public RuleValidation Validation { get; }
		public object ThisObject { get; }
	}
}
