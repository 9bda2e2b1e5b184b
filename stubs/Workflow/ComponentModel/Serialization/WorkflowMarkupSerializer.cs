// Stand-in for System.Workflow.ComponentModel.Serialization.WorkflowMarkupSerializer of Windows
// Workflow Foundation, which Mono doesn't have: writes a rule set as XML markup and reads it back.
// Its markup is the stand-in's own, not that of Windows Workflow.
using System.Workflow.Activities.Rules;
using System.Xml;
using System.Xml.Serialization;

namespace System.Workflow.ComponentModel.Serialization
{
	public class WorkflowMarkupSerializer
	{
		public void Serialize(XmlWriter writer, object obj)
		{
			new XmlSerializer(obj.GetType()).Serialize(writer, obj);
		}

		/// <summary>
		/// Reads a rule set, the only kind of object the stand-in's markup holds.
		/// </summary>
		public object Deserialize(XmlReader reader)
		{
			return new XmlSerializer(typeof(RuleSet)).Deserialize(reader);
		}
	}
}
