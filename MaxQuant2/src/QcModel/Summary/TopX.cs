/*
 * Pairs a number X with a count: XmlSerializer writes both as attributes of a Top element, and the
 * X attribute is held in the Index property.
 */
using System;
using System.Diagnostics;
using System.Xml.Serialization;

namespace MaxQuant2.QcModel.Summary {
    [Serializable()]
    [XmlType(AnonymousType = true)]
    [XmlRoot(ElementName = "Top", IsNullable = false)]
    [DebuggerStepThrough()]
    public class TopX {
        [XmlAttribute("X")]
        public int Index {
            get { return index; }
            set { index = value; }
        }

        [XmlAttribute("Count")]
        public int Count {
            get { return count; }
            set { count = value; }
        }
        int index;
        int count;
    }
}
