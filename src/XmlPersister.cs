/*
 * Saves and loads objects as XML files using XmlSerializer, resolving names against the
 * application base directory. Save and Load share one path rule: ".xml" is appended when missing.
 * A folder or file name that already contains the base directory is used as is; any other name is
 * combined with the base directory. Load can create a missing file from the passed-in item, or
 * overwrite a corrupt file with it. The two Convert methods perform the same serialization to and
 * from strings in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace SmartwallLauncher
{
    class XmlPersister
    {
        private static String _BasePath = AppDomain.CurrentDomain.BaseDirectory;

        public static void Save<T>(string folder, string filename, T item)
        {
            if (!filename.EndsWith(".xml"))
                filename += ".xml";

            string fullPath;
            if (String.IsNullOrEmpty(folder))
            {
                // For example, folder "Config" and filename "settings" resolve to the base
                // directory + Config + settings.xml.
                if (!filename.Contains(_BasePath))
                    fullPath = Path.Combine(_BasePath, filename);
                else fullPath = filename;
            }
            else
            {
                if (!folder.Contains(_BasePath))
                    fullPath = Path.Combine(_BasePath, folder, filename);
                else fullPath = Path.Combine(folder, filename);
            }

            FileStream Writer = new FileStream(fullPath, FileMode.Create, FileAccess.Write);
            // The serializer uses the runtime type of item, so a null item throws before anything
            // is written.
            XmlSerializer Serializer = new XmlSerializer(item.GetType());

            Serializer.Serialize(Writer, item);
            Writer.Dispose();
        }

        /// <summary>
        /// Item is both the input and the output. It supplies the serializer type and acts as the
        /// default value, and it is replaced only when deserialization succeeds.
        /// </summary>
        public static void Load<T>(string folder, string filename, ref T item, bool CreateIfMissing = false, bool RestoreToDefaultIfCorrupted = false)
        {
            if (!filename.EndsWith(".xml"))
                filename += ".xml";


            string fullPath;
            if (String.IsNullOrEmpty(folder))
            {
                if (!filename.Contains(_BasePath))
                    fullPath = Path.Combine(_BasePath, filename);
                else fullPath = filename;
            }
            else
            {
                if (!folder.Contains(_BasePath))
                    fullPath = Path.Combine(_BasePath, folder, filename);
                else fullPath = Path.Combine(folder, filename);
            }

            if (!File.Exists(fullPath))
            {
                if (CreateIfMissing)
                {
                    // The full path already contains the base directory, so Save uses it
                    // unchanged. Item keeps its passed-in value.
                    Save(string.Empty, fullPath, item);
                    return;
                }
                else
                {
                    throw new FileNotFoundException("Xml file does not exsist and CreateIfMissing is false.");
                }
            }

            XmlSerializer Serializer = new XmlSerializer(item.GetType());

            FileStream Reader = new FileStream(fullPath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            try
            {
                item = (T)Serializer.Deserialize(Reader);
                Reader.Dispose();
            }
            catch (InvalidOperationException)
            {
                Reader.Dispose();
                if (RestoreToDefaultIfCorrupted)
                    Save(string.Empty, fullPath, item);
            }
        }

        public static string ConvertToXml<T>(ref T item)
        {
            XmlSerializer Serializer = new XmlSerializer(item.GetType());
            StringWriter Writer = new StringWriter();
            Serializer.Serialize(Writer, item);
            return Writer.ToString();
        }

        public static void ConvertFromXml<T>(ref T output, string xml)
        {
            // Output must be non-null because its runtime type selects the serializer.
            XmlSerializer Serializer = new XmlSerializer(output.GetType());
            StringReader Reader = new StringReader(xml);
            output = (T)Serializer.Deserialize(Reader);
        }

    }
}
