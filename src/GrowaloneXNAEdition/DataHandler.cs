/*
 * Wraps BinaryFormatter to write objects to files or streams and read them back, attaching
 * CurrentAssemblyDeserializationBinder every time so loaded types must pass its checks.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using GrowaloneServerV1;

namespace GrowaloneXNAEdition {
	public class DataHandler {

		//the methods


		public static void SaveMap (object array, string path) {
			// FileMode.Create truncates any existing file at the path.
			using (var stream = File.Open(path, FileMode.Create)) {
				new BinaryFormatter { Binder = new CurrentAssemblyDeserializationBinder() }.Serialize(stream, array);
			}
		}

		public static object LoadMap (string path) {
			object loadedArray;
			// FileMode.Open throws if the file does not exist.
			using (var stream = File.Open(path, FileMode.Open)) {
				loadedArray = new BinaryFormatter { Binder = new CurrentAssemblyDeserializationBinder() }.Deserialize(stream);
			}
			return loadedArray;
		}

		public static void SerializeData(object array, Stream stream) {
			// The using block disposes the caller's stream, so it cannot be reused after this
			// call.
			using (stream) {
				new BinaryFormatter { Binder = new CurrentAssemblyDeserializationBinder() }.Serialize(stream, array);
			}
		} //data into stream

		public static object DeserializeData(Stream stream) {
			object loadedArray;
			// As in SerializeData, the caller's stream is disposed once reading finishes.
			using (stream) {
				loadedArray = new BinaryFormatter { Binder = new CurrentAssemblyDeserializationBinder() }.Deserialize(stream);
			}
			return loadedArray;
		} //stream into data

	}
}
