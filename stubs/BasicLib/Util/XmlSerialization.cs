// Stand-in for BasicLib.Util.XmlSerialization of the maker's library, which can't be had: writes
// an object to an XML file and reads it back with the framework's XmlSerializer.
using System;
using System.IO;
using System.Xml.Serialization;

namespace BasicLib.Util {
	public static class XmlSerialization {
		public static object DeserializeObject(string filename, Type type) {
			using (StreamReader reader = new StreamReader(filename)) {
				return new XmlSerializer(type).Deserialize(reader);
			}
		}

		public static object DeserializeObject(Stream stream, Type type) {
			return new XmlSerializer(type).Deserialize(stream);
		}

		public static void SerializeObject(object o, string filename) {
			using (StreamWriter writer = new StreamWriter(filename)) {
				new XmlSerializer(o.GetType()).Serialize(writer, o);
			}
		}
	}
}
