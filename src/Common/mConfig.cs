/*
 * Loads and saves settings objects as XML with XmlSerializer. Both methods log any exception and
 * report failure by their return value, null or false, instead of throwing.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using PelteTor.Logger;

namespace PelteTor.Common
{
    // Reads and writes settings files as XML.
    public static class mConfig
    {
        /// <summary>
        /// The caller must cast the result to the type it passed; a missing file or XML that does
        /// not fit gives null.
        /// </summary>
        public static object XmlRead(string file, Type type)
        {
            try
            {
                using (StreamReader reader = new StreamReader(file))
                {
                    return new XmlSerializer(type).Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return null;
        }
        public static bool XmlWrite(string file, object obj, XmlSerializerNamespaces namespaces)
        {
            try
            {
                // StreamWriter creates or truncates the file, so an error during serialising can
                // leave it incomplete.
                using (StreamWriter writer = new StreamWriter(file))
                {
                    new XmlSerializer(obj.GetType()).Serialize(writer, obj, namespaces);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }
    }
}
