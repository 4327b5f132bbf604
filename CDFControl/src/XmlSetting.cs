/*
 * Base for settings classes that each live as one element, named after the runtime type, in a
 * shared XML configuration file. Load<T> reads the whole file, first copying in a default from an
 * embedded resource when it is absent, then finds the first descendant element with that name and
 * deserializes it with XmlSerializer. Save and SaveToXml serialize the current object, replace or
 * append that element under the root and rewrite the file. They do this only while IsDirt is set,
 * and clear it afterwards.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace CDFControl
{
    public class XmlSetting
    {
        /// <summary>
        /// Resolved once, when the type is first used; every subclass shares this file.
        /// </summary>
        internal static string mFile = RunningEnvironment.GetConfigurationFilePath();

        /// <summary>
        /// Must be true for Save or SaveToXml to write anything; both clear it after writing.
        /// </summary>
        public bool IsDirt;

        public virtual void Save()
        {
            if (IsDirt)
            {
                Logger.Instance.DebugFormat("==> XmlSetting::Save to Configuration File: {0} {1}", mFile, ToString());
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, loading fetches no external DTDs or entities.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(mFile);
                XmlNode root = xmlDoc.DocumentElement;
                // The descendant axis matches at any depth, but ReplaceChild below needs the match
                // to be a direct child of the root.
                XmlNode oldOption = root.SelectSingleNode(string.Format("descendant::{0}", GetType().Name));

                XmlDocumentFragment optionFragment = xmlDoc.CreateDocumentFragment();
                optionFragment.InnerXml = GetOutputString();
                if (oldOption == null)
                {
                    root.AppendChild(optionFragment);
                }
                else
                {
                    root.ReplaceChild(optionFragment, oldOption);
                }
                // Truncates the file and rewrites it whole from the edited document.
                StreamWriter w = File.CreateText(mFile);
                xmlDoc.Save(w);
                w.Close();
                IsDirt = false;
                Logger.Instance.DebugFormat("<== XmlSetting::Save to Configuration File: {0} {1}", mFile, ToString());
            }
            else
            {
                Logger.Instance.DebugFormat("XmlSetting::Save, no need to save. {0}", ToString());
            }
        }

        /// <summary>
        /// Same steps as Save, but against fileName, which must already exist and hold a root
        /// element.
        /// </summary>
        public void SaveToXml(string fileName)
        {
            if (IsDirt)
            {
                Logger.Instance.DebugFormat("==> XmlSetting::SaveToXml to Configuration File: {0} {1}", mFile, ToString());
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(fileName);
                XmlNode root = xmlDoc.DocumentElement;
                XmlNode oldOption = root.SelectSingleNode(string.Format("descendant::{0}", GetType().Name));

                XmlDocumentFragment optionFragment = xmlDoc.CreateDocumentFragment();
                optionFragment.InnerXml = GetOutputString();
                if (oldOption == null)
                {
                    root.AppendChild(optionFragment);
                }
                else
                {
                    root.ReplaceChild(optionFragment, oldOption);
                }
                StreamWriter w = File.CreateText(fileName);
                xmlDoc.Save(w);
                w.Close();
                IsDirt = false;
                Logger.Instance.DebugFormat("<== XmlSetting::SaveToXml to Configuration File: {0} {1}", mFile, ToString());
            }
            else
            {
                Logger.Instance.DebugFormat("XmlSetting::SaveToXml, no need to save. {0}", ToString());
            }
        }

        public static T Load<T>() where T : XmlSetting
        {
            Type type = typeof(T);
            string optionsString;

            CreateConfigurationFileIfNotExist();
            // ReadWrite sharing lets the read succeed while another handle has the file open for
            // writing.
            using (FileStream fs = new FileStream(mFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader streamReader = new StreamReader(fs))
            {
                optionsString = streamReader.ReadToEnd();
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(optionsString);
            XmlElement root = xmlDoc.DocumentElement;
            XmlNode result = root.SelectSingleNode(string.Format("descendant::{0}", type.Name));
            if (result == null)
            {
                // T is a class, so a missing element yields null.
                return default(T);
            }
            XmlSerializer serializer = new XmlSerializer(type);
            T serializerResult;
            using (StringReader reader = new StringReader(result.OuterXml))
            {
                serializerResult = (T)serializer.Deserialize(reader);
            }
            return serializerResult;
        }

        /// <summary>
        /// Produces an indented element with no XML declaration and no namespace attributes, so it
        /// can be set as fragment content inside the existing document.
        /// </summary>
        private string GetOutputString()
        {
            XmlWriterSettings writerSettings = new XmlWriterSettings();
            writerSettings.Indent = true;
            writerSettings.OmitXmlDeclaration = true;

            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);

            XmlSerializer serializer = new XmlSerializer(GetType());
            StringWriter output = new StringWriter();
            XmlWriter writer = XmlWriter.Create(output, writerSettings);
            serializer.Serialize(writer, this, namespaces);

            return output.ToString();
        }

        public static void CreateConfigurationFileIfNotExist()
        {
            if (!File.Exists(mFile))
            {
                Logger.Instance.DebugFormat("Create Configuration File: {0}", mFile);

                // Seeds the missing file from the embedded default configuration text.
                using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(Properties.Resources.FileName_Configuration_Resource))
                using (StreamReader reader = new StreamReader(resource))
                using (StreamWriter sw = new StreamWriter(mFile))
                {
                    sw.Write(reader.ReadToEnd());
                }
            }
        }
    }
}
