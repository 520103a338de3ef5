/*
 * Converts Avro specific records to Avro binary bytes and back, using the schema that each record
 * instance carries. Every call works on its own memory stream, so calls share no state.
 */
using Avro;
using Avro.IO;
using Avro.Specific;
using System.IO;

namespace FENRENOR.Infrastructure.Serialization.Binary
{
    public static class AvroSerializer
    {
        public static byte[] Serialize<T>(T obj) where T : ISpecificRecord, new()
        {
            using (var memoryStream = new MemoryStream())
            {
                var binaryEncoder = new BinaryEncoder(memoryStream);
                var datumWriter = new SpecificWriter<T>(obj.Schema);
                datumWriter.Write(obj, binaryEncoder);

                return memoryStream.ToArray();
            }
        }

        public static T Deserialize<T>(byte[] data) where T : ISpecificRecord, new()
        {
            using (var memoryStream = new MemoryStream(data))
            {
                var binaryDecoder = new BinaryDecoder(memoryStream);
                var obj = new T();

                // The record's own schema serves as both writer and reader schema, so the bytes
                // must have been written with that same schema.
                var reader = new SpecificReader<T>(obj.Schema, obj.Schema);
                reader.Read(obj, binaryDecoder);

                return obj;
            }
        }
    }
}
