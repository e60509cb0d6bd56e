/*
 * JSON helpers built on Newtonsoft.Json. They serialize objects to strings and deserialize strings
 * to typed objects, retrying through a temp file when memory runs out. They also stream a sequence
 * of objects from a file. Every failure is logged through Utils.LOG and turned into an empty
 * string or default value, never thrown.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using BraleTro.Token;

namespace BraleTro
{
    public class JsonHandle
    {
        /// <summary>
        /// Compact output with null properties omitted; returns "" if serialization throws.
        /// </summary>
        public static string ConvertObjectToJsonStringIgnoreNull(object obj)
        {
            string jsonString = "";
            try
            {
                jsonString = JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore });
            }
            catch (Exception ex)
            {
                Utils.LOG("JsonConverter.Serialize", ex.Message);
            }

            return jsonString;
        }

        /// <summary>
        /// Default settings, so null properties are written as null; returns "" on failure.
        /// </summary>
        public static string ConvertObjectToJsonString(object obj)
        {
            string jsonString = "";
            try
            {
                jsonString = JsonConvert.SerializeObject(obj);
            }
            catch (Exception ex)
            {
                Utils.LOG("JsonConverter.Serialize", ex.Message);
            }

            return jsonString;
        }

        /// <summary>
        /// Returns default(T) (null for JObject) when parsing fails. The retry path is taken only
        /// when the exception message text contains "System.OutOfMemoryException"; the exception
        /// type is not checked.
        /// </summary>
        public static T ConvertStringToObject<T>(String text)
        {
            try
            {
                T obj = JsonConvert.DeserializeObject<T>(text);
                // A full collection after each parse, here and on the other return paths.
                GC.Collect();
                return obj;
            }
            catch (Exception ex)
            {
                Utils.LOG("JsonConverter.Deserialize", ex.Message);
                if (ex.Message.Contains("System.OutOfMemoryException"))
                {
                    string jsonFilePath = null;
                    try
                    {
                        // create json temp file
                        jsonFilePath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".txt";
                        // The whole request text is written to a uniquely named .txt file in the
                        // user's temp folder. It is then read back through a stream reader instead
                        // of the in-memory string parser.
                        File.WriteAllText(jsonFilePath, text);

                        // Deserialize json from file
                        T obj;
                        using (FileStream fs = new FileStream(jsonFilePath, FileMode.Open, FileAccess.Read))
                        using (StreamReader sr = new StreamReader(fs))
                        using (JsonReader reader = new JsonTextReader(sr))
                        {
                            JsonSerializer js = new JsonSerializer
                            {
                                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                            };
                            obj = js.Deserialize<T>(reader);
                        }
                        // The temp file is removed after a successful retry; the check below
                        // removes it when the retry throws.
                        if (File.Exists(jsonFilePath))
                        {
                            File.Delete(jsonFilePath);
                        }
                        GC.Collect();
                        return obj;
                    }
                    catch (Exception ex2)
                    {
                        Utils.LOG("JsonConverter.Deserialize", ex2.Message);
                    }

                    if (File.Exists(jsonFilePath))
                    {
                        File.Delete(jsonFilePath);
                    }

                }
            }
            GC.Collect();
            return default(T);
        }

        /// <summary>
        /// Lazily yields one T for each JSON object found while reading the file. Deserialize
        /// consumes a whole object, so objects nested inside one already read are not yielded
        /// separately. The file stays open until enumeration ends or is disposed.
        /// </summary>
        public static IEnumerable<T> DeserializeIEnumerableOf<T>(string filePath) where T : class
        {
            using (TextReader textReader = new StreamReader(filePath))
            using (JsonTextReader reader = new JsonTextReader(textReader))
            {
                JsonSerializer cachedDeserializer = JsonSerializer.Create();

                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.StartObject)
                    {
                        T o = cachedDeserializer.Deserialize<T>(reader);
                        yield return o;
                    }
                }
            }
        }
    }
}
