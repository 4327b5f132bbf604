/*
 * Loads the feature catalogue from the configuration XML. Load first makes sure the file exists,
 * then reads its whole text from mConfigFile and turns each Features/Feature node into a Feature
 * keyed by its lower-cased name. TopLevelFeatures then filters those entries. The list-backed
 * HashSet<T> below keeps insertion order and skips duplicates only in UnionWith.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Windows.Forms;
using CDFControl.Properties;

using log4net;

namespace CDFControl
{
    public class Features : Dictionary<string, Feature>
    {
        public static string mConfigFile = RunningEnvironment.GetConfigurationFilePath();
        public static string mResourceFile = Resources.FileName_Configuration_Resource;

        /// <summary>
        /// The level is matched against the exact string "1". A new list is built on every read, in
        /// dictionary enumeration order.
        /// </summary>
        public List<Feature> TopLevelFeatures
        {
            get
            {
                List<Feature> top = new List<Feature>();
                foreach (Feature f in this.Values)
                {
                    if (f.level == "1")
                    {
                        top.Add(f);
                    }
                }
                return top;
            }
        }

        public static string LoadConfigurationContent()
        {
            XmlSetting.CreateConfigurationFileIfNotExist();
            using (
                StreamReader streamReader = new StreamReader(mConfigFile))
            {
                return streamReader.ReadToEnd();
            }
        }

        public static Features Load()
        {

            Features features = new Features();
            try
            {
                XmlDocument xd = new XmlDocument();

                // Note: xml comments are not allowed in resource file!
                xd.LoadXml(LoadConfigurationContent());

                // Read all the configuration options here from the xml file
                foreach (XmlNode node in xd.SelectNodes("//Features/Feature"))
                {
                    Feature newF = new Feature(node);
                    // Dictionary.Add throws ArgumentException on a repeated key, so two nodes
                    // whose names differ only in case abort the whole load.
                    features.Add(newF.name.ToLower(), newF);
                }
            }
            catch (Exception Err)
            {
                Console.WriteLine(Err.Message);
                // After the message is printed the exception reaches the caller, so no partly
                // filled Features is ever returned.
                throw Err;
            }
            return features;
        }

    }

    /// <summary>
    /// Contains is a linear scan, and the collection constructor copies its input with AddRange, so
    /// duplicates in that input are kept.
    /// </summary>
    public class HashSet<T> : List<T>
    {
        public HashSet() : base() { }
        public HashSet(IEnumerable<T> hs) : base()
        {
            this.AddRange(hs);
        }
        /// <summary>
        /// Items added earlier in this loop are found by Contains, so duplicates inside other are
        /// dropped too. For example, [1] united with [2,2,1] gives [1,2].
        /// </summary>
        public void UnionWith(IEnumerable<T> other)
        {
            foreach (T t in other)
            {
                if (!this.Contains(t))
                {
                    this.Add(t);
                }
            }
        }

    }
}
