/*
 * Keeps a timestamped history of string values, with one XML file per partition in a propstore
 * folder under the application base directory. Each public call reads the partition file from
 * disk. A write appends a var entry, carrying value and date attributes, under
 * /partition/variables/<variable> and saves the whole document back, creating the folder and the
 * file on first use. Reads return null when the file is missing or the variable has no entries;
 * otherwise they turn entries into SingleProperty objects, and getLastValue picks the newest by
 * date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace MiniWebService
{
    public class PropertyStore
    {
        /// <summary>
        /// Folder holding one &lt;partition&gt;.xml per partition; savePartition creates it on the
        /// first write.
        /// </summary>
        private String propStoreFolder = AppDomain.CurrentDomain.BaseDirectory + "\\propstore\\";

        /// <summary>
        /// Both paths are made absolute before the prefix test, so names such as ..\other, which
        /// resolve outside the store folder, throw ArgumentException instead of being read or
        /// written. The comparison ignores case.
        /// </summary>
        private string getFileName(string partition)
        {
            string baseFolder = Path.GetFullPath(propStoreFolder);
            string fileName = Path.GetFullPath(Path.Combine(baseFolder, partition + ".xml"));
            if (!fileName.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid partition name: " + partition);
            }
            return fileName;
        }

        private bool checkIfPartitionExist(string partition)
        {
            return File.Exists(getFileName(partition));
        }

        private XmlDocument loadPartition(string partition)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(getFileName(partition));
            return xmlDoc;
        }

        /// <summary>
        /// Builds the skeleton &lt;partition name=...&gt;&lt;variables/&gt;&lt;/partition&gt; and
        /// saves it at once, so the file exists before the first value is appended.
        /// </summary>
        private XmlDocument createNewPartition(string partition)
        {
            XmlDocument xmlDoc = new XmlDocument();

            XmlNode docNode = xmlDoc.CreateXmlDeclaration("1.0", "Unicode", "yes");
            xmlDoc.AppendChild(docNode);

            XmlElement partitionNode = xmlDoc.CreateElement("partition");
            XmlAttribute partitionNameAttribute = xmlDoc.CreateAttribute("name");
            partitionNameAttribute.Value = partition;
            partitionNode.Attributes.Append(partitionNameAttribute);
            xmlDoc.AppendChild(partitionNode);

            XmlElement variablesNode = xmlDoc.CreateElement("variables");
            xmlDoc.DocumentElement.AppendChild(variablesNode);

            savePartition(xmlDoc, partition);

            return xmlDoc;
        }

        private void savePartition(XmlDocument xmlDoc, string partition)
        {
            if(!Directory.Exists(propStoreFolder))
            {
                Directory.CreateDirectory(propStoreFolder);
            }
            xmlDoc.Save(getFileName(partition));
        }

        /// <summary>
        /// Counts child entries, so a variable element that exists but holds no entries is treated
        /// as missing, and the public getters return null for it.
        /// </summary>
        private bool checkIfVariableExist(XmlDocument xmlDoc, string variable)
        {
            if (xmlDoc.SelectNodes("/partition/variables/" + variable + "/*").Count > 0)
            {
                return true;
            }
            return false;
        }

        private List<SingleProperty> getAllValues(XmlDocument xmlDoc, String variable)
        {
            List<SingleProperty> returnList = new List<SingleProperty>();
            XmlNodeList nodeList = xmlDoc.SelectNodes("/partition/variables/" + variable + "/*");
            // The partition name comes from the root attribute, so each result carries the name
            // stored in the file.
            String partitionName = xmlDoc.SelectSingleNode("/partition/@name").Value;

            foreach (XmlNode node in nodeList)
            {
                XmlAttribute dateAttribute = node.Attributes["date"];
                XmlAttribute valueAttribute = node.Attributes["value"];
                SingleProperty sp = new SingleProperty();
                sp.variable = variable;
                sp.value = valueAttribute.Value;
                sp.partition = partitionName;
                // Parses the round-trip "o" text that addValue writes. Every entry is expected to
                // carry both a date and a value attribute.
                sp.date = DateTime.Parse(dateAttribute.Value);
                returnList.Add(sp);
            }
            return returnList;
        }

        private SingleProperty getLastValue(XmlDocument xmlDoc, string variable)
        {
            List<SingleProperty> returnList = getAllValues(xmlDoc, variable);

            return getLastValue(returnList);
        }

        /// <summary>
        /// Sorts newest first and takes the head, so the list must not be empty; the public
        /// getLastValue ensures this through checkIfVariableExist. The sort is stable, so when two
        /// dates are equal, the entry appended earlier wins.
        /// </summary>
        private SingleProperty getLastValue(List<SingleProperty> l)
        {
            l = l.OrderByDescending(o => o.date).ToList();
            return l.First();
        }

        /// <summary>
        /// The variable name becomes an XML element name, so it must be a valid XML name. Otherwise
        /// CreateElement throws and nothing is saved.
        /// </summary>
        private void addValue(XmlDocument xmlDoc, SingleProperty sp)
        {
            XmlElement newNode = xmlDoc.CreateElement("var");
            XmlAttribute valueAttribute = xmlDoc.CreateAttribute("value");
            valueAttribute.Value = sp.value;
            newNode.Attributes.Append(valueAttribute);

            XmlAttribute dateAttribute = xmlDoc.CreateAttribute("date");
            // The round-trip format keeps full precision, so close timestamps still sort correctly
            // after DateTime.Parse reads them back.
            dateAttribute.Value = sp.date.ToString("o");
            newNode.Attributes.Append(dateAttribute);

            if (xmlDoc.SelectSingleNode("/partition/variables") == null) //no variables list available!
            {
                XmlElement newVarList = xmlDoc.CreateElement("variables");
                XmlElement newVarListItem = xmlDoc.CreateElement(sp.variable);
                newVarListItem.AppendChild(newNode);
                newVarList.AppendChild(newVarListItem);
                xmlDoc.DocumentElement.AppendChild(newVarList);
            }
            else if (xmlDoc.SelectSingleNode("/partition/variables/" + sp.variable) == null) //there is a variables list but no element with the variable name
            {
                XmlElement varNode = (XmlElement)xmlDoc.SelectSingleNode("/partition/variables");
                XmlElement newVarListItem = xmlDoc.CreateElement(sp.variable);
                newVarListItem.AppendChild(newNode);
                varNode.AppendChild(newVarListItem);
            }
            else
            {
                XmlElement varItemNode = (XmlElement)xmlDoc.SelectSingleNode("/partition/variables/" + sp.variable);
                varItemNode.AppendChild(newNode);
            }

            String partition = xmlDoc.SelectSingleNode("/partition/@name").Value;
            savePartition(xmlDoc, partition);
        }

        /// <summary>
        /// Loads the partition, or creates and saves an empty one, then appends. Each call reads
        /// the whole file and rewrites it in full.
        /// </summary>
        public void addValue(string partition, SingleProperty sp)
        {
            XmlDocument xmlDoc= null;

            if (checkIfPartitionExist(partition))
            {
                xmlDoc = loadPartition(partition);
            }
            else
            {
                xmlDoc = createNewPartition(partition);
            }

            addValue(xmlDoc, sp);
        }

        /// <summary>
        /// Returns null both when the partition file is missing and when the variable has no
        /// entries, so callers cannot tell these cases apart.
        /// </summary>
        public SingleProperty getLastValue(String partition, String variable)
        {
            if(!checkIfPartitionExist(partition))
            {
                return null;
            }
            XmlDocument xmlDoc = loadPartition(partition);
            if(!checkIfVariableExist(xmlDoc, variable))
            {
                return null;
            }

            return getLastValue(xmlDoc, variable);
        }

        /// <summary>
        /// Returns the entries in file order, oldest append first, or null in the same cases as
        /// getLastValue; a list it returns is never empty.
        /// </summary>
        public List<SingleProperty> getAllValues(String partition, String variable)
        {
            if (!checkIfPartitionExist(partition))
            {
                return null;
            }
            XmlDocument xmlDoc = loadPartition(partition);
            if (!checkIfVariableExist(xmlDoc, variable))
            {
                return null;
            }
            return getAllValues(xmlDoc, variable);
        }
    }
}
