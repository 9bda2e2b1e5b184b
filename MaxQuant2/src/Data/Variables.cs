/*
 * Declares XML-serializable key/value and column types. Fraction and Item add no members and only
 * rename the root element of DictionaryElement. Column pairs a Name attribute with an array of
 * Item entries.
 */
using System;
using System.Xml.Serialization;
#pragma warning disable 1591

namespace MaxQuant2.Data
{
    [Serializable]
    [XmlRoot(ElementName = "DictionaryElement", IsNullable = false)]
    public class DictionaryElement
    {
        [XmlElement("Key")]
        public object Key { get; set; }
        [XmlElement("Value")]
        public object Value { get; set; }
    }

    [Serializable]
    [XmlRoot(ElementName = "Fraction", IsNullable = false)]
    public class Fraction : DictionaryElement
    {
    }

    [Serializable]
    [XmlRoot(ElementName = "Item", IsNullable = false)]
    public class Item : DictionaryElement
    {
    }

    [Serializable()]
    [XmlRoot(ElementName = "Column", IsNullable = false)]
    public class Column
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Each array entry is written as an element named Item inside an Items wrapper element.
        /// </summary>
        [XmlArrayItem("Item")]
        public Item[] Items { get; set; }
    }
}
