/*
 * Stores named string settings in memory and persists them as an encrypted XML document whose root
 * element has one child per setting. Entries are added with SetConfigValue and written by
 * SaveConfigFile. Alternatively, they are loaded by ReadConfiguration and looked up with
 * GetConfigValue.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Collections.Generic;


namespace X509
{
	public class XMLConfig{
        /// <summary>
        /// Static, so all instances in the process serialize their file reads and writes against
        /// each other.
        /// </summary>
        private static readonly object _configFileLock = new object();
		private string _configurationFile;
		private string _password;
		public class SettingsEntry{
            private string _name;
            private string _value;
            public SettingsEntry(string name, string value){
                _name = name;
                _value = value;
            }
            public string Name{ 
                get { return _name; }
            }
	
            public string Value{
                get { return _value; }
            }
		}

		private List<SettingsEntry> settingsEntries = new List<SettingsEntry>();

		#region Constructor
		public XMLConfig(string configFile, string password) {
			_configurationFile = configFile;
			_password = password;
		}
		#endregion

		#region public methods

		public void SaveConfigFile(string comment) {
			try{
				XmlDocument doc = new XmlDocument();
				XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", null, null); 
				doc.AppendChild(dec); 
				XmlComment cmt = doc.CreateComment(comment); 
				doc.AppendChild(cmt); 
				XmlElement el = doc.CreateElement("configuration");
				doc.AppendChild(el);
				
				XmlElement iElement;
				foreach (SettingsEntry settingsEntry in settingsEntries){
					// Names become element names and must be valid XML names. A null or empty
					// value produces an empty element.
					iElement = doc.CreateElement(settingsEntry.Name);
					if (settingsEntry.Value != null && settingsEntry.Value.Length > 0)
						iElement.InnerText = settingsEntry.Value;
					el.AppendChild(iElement);
				}

				lock (_configFileLock)
				{
					File.WriteAllBytes(_configurationFile, Helper.Encrypt(_password, doc.OuterXml));
				}
			}
			catch{ throw; }
		}

		public void SetConfigValue(string name, string value) {
			// Appends without checking names, so a duplicate key is saved twice and GetConfigValue
			// returns the first one.
			settingsEntries.Add(new SettingsEntry(name, value));
		}

		public void ReadConfiguration() {
			try{
				XmlDocument doc = new XmlDocument();
				lock (_configFileLock)
				{
					doc.Load(new MemoryStream(Encoding.Unicode.GetBytes(Helper.Decrypt(_password, File.ReadAllBytes(_configurationFile)))));
				}
				// Matches every descendant element, not only direct children. Old entries are
				// cleared first so the loaded values replace them.
				XmlNodeList list = doc.DocumentElement.GetElementsByTagName("*");

				settingsEntries.Clear();
				foreach (XmlNode iNode in list){
					settingsEntries.Add(new SettingsEntry(iNode.Name, iNode.InnerText.Trim()));
				}
			}
			catch{ throw; }
		}

		public string GetConfigValue(string name) {
			foreach (SettingsEntry settingsEntry in settingsEntries){
				if (settingsEntry.Name == name)
					return settingsEntry.Value;
			}
			return null;
		}
		#endregion

	}
}
