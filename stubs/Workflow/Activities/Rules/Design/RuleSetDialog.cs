// Stand-in for System.Workflow.Activities.Rules.Design.RuleSetDialog of Windows Workflow
// Foundation, which Mono doesn't have: edits a rule set as the markup it is saved in.
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Workflow.ComponentModel.Serialization;

namespace System.Workflow.Activities.Rules.Design
{
	public class RuleSetDialog : Form
	{
		private readonly TextBox textBox = new TextBox {Multiline = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, WordWrap = false};

		/// <param name="activityType">The type the rules are written against; not used by the stand-in.</param>
		/// <param name="typeProvider">Not used by the stand-in.</param>
		public RuleSetDialog(Type activityType, object typeProvider, RuleSet ruleSet)
		{
			RuleSet = ruleSet ?? new RuleSet();
			Text = "Rule Set Editor";
			Size = new System.Drawing.Size(700, 500);
			StringWriter markup = new StringWriter();
			using (XmlWriter writer = XmlWriter.Create(markup, new XmlWriterSettings {Indent = true}))
			{
				new WorkflowMarkupSerializer().Serialize(writer, RuleSet);
			}
			textBox.Text = markup.ToString();
			Button ok = new Button {Text = "OK", Dock = DockStyle.Bottom};
			ok.Click += (s, e) => Accept();
			Controls.Add(textBox);
			Controls.Add(ok);
		}

		public RuleSet RuleSet { get; private set; }

		private void Accept()
		{
			try
			{
				using (XmlReader reader = XmlReader.Create(new StringReader(textBox.Text)))
				{
					RuleSet = (RuleSet) new WorkflowMarkupSerializer().Deserialize(reader);
				}
				DialogResult = DialogResult.OK;
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, Text);
			}
		}
	}
}
