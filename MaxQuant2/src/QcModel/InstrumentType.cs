/*
 * Describes an instrument by model, name and serial number, read and written by XmlSerializer as
 * attributes of a root element InstrumentType. All three start null, and ToString builds a
 * readable label from them.
 */
using System.Xml.Serialization;

namespace MaxQuant2.QcModel {
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute("InstrumentType", IsNullable=false)]
    public class InstrumentType {
        
        private string modelField;
        
        private string nameField;
        
        private string serialNumberField;

        public InstrumentType() {
            this.Model = null;
            this.Name = null;
            this.SerialNumber = null;
        }
        
        [XmlAttribute("Model")]
        public string Model {
            get {
                return this.modelField;
            }
            set {
                this.modelField = value;
            }
        }
        
        [XmlAttribute("Name")]
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        [XmlAttribute("SerialNumber")]
        public string SerialNumber {
            get {
                return this.serialNumberField;
            }
            set {
                this.serialNumberField = value;
            }
        }

        /// <summary>
        /// Without a name the label puts model before serial: model X and serial 42 give "X with
        /// serial number 42"; with a name the serial is left out.
        /// </summary>
        public override string ToString() {
            if (string.IsNullOrEmpty(Name)) {
                return string.Format("{1} with serial number {0}", SerialNumber, Model);
            }

            return string.Format("instrument {0} is type of {1}", Name, Model);
        }
        
    }
}
