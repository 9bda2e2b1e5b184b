/*
 * Produces peak annotations for a peptide's fragment spectrum by running a Windows Workflow rule
 * set over a working-memory object. ExpertAnnotationProvider builds a WorkingMemory from the
 * peptide, observed masses, analyzer, fragmentation and tolerance, then hands it to a cached
 * ProtocolInterpreter, which loads rules lazily through RuleManager and executes them against that
 * memory. Results are read back from the memory afterwards. RuleManager reads and writes rule sets
 * as workflow XML markup, asks the user for a file when the configured path is missing, and can
 * open the rule-set editor to create or change rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using System.Workflow.Activities.Rules.Design;
using System.Workflow.ComponentModel.Serialization;
using System.Xml;
using BasicLib.Util;
using MaxQuant2.Forms.Ms2;
using MsLib.Annot;
using MsLib.Data;
using MsLib.Fragment;
using Utils;

namespace ExpertAnnotationProvider
{
    public class ExpertAnnotationProvider : AnnotationProvider
    {
        /// <summary>
        /// Kept across calls so the rule set and validation loaded on the first Run are reused;
        /// replaced only when the knowledge path changes.
        /// </summary>
        private ProtocolInterpreter protocolInterpreter;
        /// <summary>
        /// Defaults to the shared rule path; the KnowlegebasePath setter overwrites it.
        /// </summary>
        private string knowledgePath = RuleManager.rulePath;

        public override PeakAnnotation[] ProvideAnnotation(PeptideHit peptide, IList<double> observedMasses, string massanalyzer, FragmentationType fragmentation, FragmentSpectrumSettings settings)
        {
            try
            {
                // Time elapsed from here is stored on the peptide as ExpertTime on both paths that
                // do not throw.
                DateTime t1 = DateTime.Now;
                // Rules run when the peptide has a sequence, or when no masses were given; an
                // empty sequence with a mass list only records the time, and the method then
                // returns null.
                if (!string.IsNullOrEmpty(peptide.Sequence) || observedMasses == null)
                {
                    // Setting KnowlegebasePath to a different file forces a fresh interpreter, and
                    // so a fresh rule load, on the next call.
                    if (protocolInterpreter == null || !protocolInterpreter.KnowledgePath.Equals(knowledgePath))
                    {
                        protocolInterpreter = new ProtocolInterpreter(knowledgePath);
                    }

                    WorkingMemory memory = new WorkingMemory(peptide, observedMasses, massanalyzer, fragmentation.ToString(), peptide.Sequence, peptide.FixMods,
                                                                           settings.Tolerance);
                    memory.Clear();

                    // Annotations gathered while the rules execute are collected in
                    // memory.Results.
                    protocolInterpreter.Run(memory);

                    peptide.ExpertTime = DateTime.Now - t1;
                    return ArrayUtils.ToArray(memory.Results);
                }
                peptide.ExpertTime = DateTime.Now - t1;
            }
            catch (Exception e)
            {
                
                // Outside the cluster build the error appears in a message box that blocks until
                // dismissed; the cluster build logs it instead.
                if (!BuildType.clusterVersion)
                {
                    MessageBox.Show(e.ToString());
                }
                else
                {
                     Logger.Error("AnnotationFactory", "Could not run ExpertAnnotations. \n"+e);
                }

                // After any failure the caller gets an empty array rather than null.
                return new PeakAnnotation[0];
            }
            return null;
        }

        
        public override string Name { get { return "expert"; } }

        public override string KnowlegebasePath { set { knowledgePath = value; } }
    }

    public class ProtocolInterpreter
    {
        /// <summary>
        /// Loaded on the first Run and kept; stays null if loading found no file.
        /// </summary>
        private RuleSet ruleSet;
        /// <summary>
        /// Validation against the WorkingMemory type is built once and shared by every execution.
        /// </summary>
        private RuleValidation validation;
        private string knowledgePath;


        public ProtocolInterpreter(string knowledgePath)
        {
            this.knowledgePath = knowledgePath;
            ruleSet = null;
        }

        public string KnowledgePath
        {
            get
            {
                // A null path given to the constructor falls back to the default rule path here.
                if (knowledgePath == null)
                {
                    knowledgePath = RuleManager.rulePath;
                }

                return knowledgePath;
            }
        }


        public void Run(WorkingMemory memory)
        {
            // A null from Load is not cached, so the next Run tries again and may reopen the file
            // dialog.
            if (ruleSet == null) ruleSet = RuleManager.Load(KnowledgePath);
            if (validation == null) validation = new RuleValidation(typeof (WorkingMemory), null);

            // Without a rule set the call does nothing and the memory is left unchanged.
            if (ruleSet != null && memory != null)
            {
                RuleExecution execution = new RuleExecution(validation, memory);
                ruleSet.Execute(execution);
            }
        }
    }


    public static class RuleManager
    {
        public static string rulePath = Path.Combine(FileUtils.GetConfigPath(), "knowledge.xml");


        public static RuleSet Create(Type type, string filename)
        {
            // An existing file is loaded so the dialog edits those rules; otherwise the editor
            // opens on an empty set.
            RuleSet ruleSet = File.Exists(filename) ? Load(filename) : new RuleSet();

            var dialog = new RuleSetDialog(typeof (WorkingMemory), null, ruleSet);

            DialogResult result = dialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                DialogResult yn =
                    MessageBox.Show("Do you want to save the new RuleSet?", "Workflow Rules",
                                    MessageBoxButtons.YesNo);

                if (yn == DialogResult.Yes)
                {
                    SerializeRules(dialog.RuleSet, filename);
                    Console.WriteLine("Wrote rules file: " + filename);
                }
            }
            // The dialog's rule set is returned whatever the dialog result or the save answer.
            return dialog.RuleSet;
        }

        public static void SerializeRules(object item, string fileName)
        {
            WorkflowMarkupSerializer serializer = new WorkflowMarkupSerializer();
            // OpenOrCreate does not truncate, so deleting first keeps bytes of a longer old file
            // from trailing the new XML.
            if (File.Exists(fileName)) File.Delete(fileName);

            FileStream stream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            XmlWriter writer = XmlWriter.Create(stream);

            if (writer == null)
                throw new NullReferenceException();

            serializer.Serialize(writer, item);
            // The writer is closed before the stream so its buffered XML reaches the file.
            writer.Close();
            stream.Close();
        }

        /// <summary>
        /// Loads the Rules
        /// </summary>
        public static RuleSet Load(string knowledgePath)
        {
            string file = null;

            // When the path is missing the user picks an XML file; cancelling leaves file null and
            // the method returns null.
            if (File.Exists(knowledgePath))
            {
                file = knowledgePath;
            }
            else
            {
                OpenFileDialog dialog = new OpenFileDialog {Filter = "XML Files|*.xml"};

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    file = dialog.FileName;
                }
            }


            if (file != null)
            {
                try
                {
                    // Content of another type becomes null through the as cast instead of
                    // throwing.
                    return DeserializeRules(file, typeof (RuleSet)) as RuleSet;
                }
                catch (Exception)
                {
                    // Any deserialization error is replaced by an exception naming the file.
                    throw new Exception(string.Format("this rules file {0} does not appear to contain a valid rulese.", file));

                }
            }


            return null;
        }

        public static object DeserializeRules(string fileName, Type type)
        {
            object deserialized = null;

            // A missing file yields null rather than an exception.
            if (File.Exists(fileName))
            {
                FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                XmlTextReader reader = new XmlTextReader(stream);
                // A null resolver keeps the reader from fetching external resources referenced by
                // the file.
                reader.XmlResolver = null;

                WorkflowMarkupSerializer serializer = new WorkflowMarkupSerializer();

                deserialized = serializer.Deserialize(reader);
                reader.Close();
                stream.Close();
            }
            return deserialized;
        }
    }
}
