using System;
using System.Collections.Generic;
using System.IO;

namespace Galdezo.Ini
{
    /// <summary>
    /// A simple INI file manager.
    /// </summary>
    public class IniFile
    {
        /// <summary>
        /// Create a new instance of the INI file.
        /// </summary>
        /// <returns>A new IniFile instance.</returns>
        public static IniFile Create() 
        {
            return new IniFile();
        }
        /// <summary>
        /// Read an INI file in.
        /// </summary>
        /// <param name="file">The INI file path.</param>
        /// <returns>A new INI file instance to work with.</returns>
        public static IniFile Create(string file) 
        {
            var inst = new IniFile();
            inst.Parse(file);
            return inst;
        }

        /// <summary>
        /// The key and value store in the INI file.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> table = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Create a new INI file instance.
        /// </summary>
        private IniFile() { }

        /// <summary>
        /// Read in the INI file.
        /// </summary>
        /// <param name="file">The INI file to read in</param>
        private void Parse(string file) 
        {
            string[] lines = File.ReadAllLines(file);
            Dictionary<string, string> currentSection = null;
            foreach (string line in lines) 
            {
                string l = line.Trim(); //Remove whitespace
                if (l.Length == 0) continue; //Don't process empty lines
                if (l.StartsWith(";")) continue; //Don't process comment lines
                if (l.StartsWith("[") && l.EndsWith("]")) 
                {
                    currentSection = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    table[l.Substring(1, l.Length - 2)] = currentSection; //Add new section: [section]
                }
                else { 
                    int assignment = l.IndexOf("="); //Find assignment
                    if (assignment == -1)
                    {
                        //No assignment, key = ""
                        currentSection[l] = "";
                    }
                    else 
                    {
                        //Process assignment
                        currentSection[l.Substring(0, assignment)] = l.Substring(assignment+1);
                    }
                }
            }
        }
        /// <summary>
        /// Save the INI file to a path.
        /// </summary>
        /// <param name="file">The INI file to save to.</param>
        public void Save(string file) 
        {
            using (StreamWriter writer = new StreamWriter(file)) 
            {
                foreach (KeyValuePair<string, Dictionary<string, string>> section in table) 
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (KeyValuePair<string, string> key in section.Value) 
                    {
                        if (key.Value == null)
                        {
                            writer.WriteLine(key.Key);
                        }
                        else {
                            writer.WriteLine(key.Key + "=" + key.Value);
                        }
                    }
                    writer.WriteLine(); //Separate sections with a new line
                }
            }
        }
        /// <summary>
        /// Check if the INI file contains a specific section.
        /// </summary>
        /// <param name="section">The section to check.</param>
        /// <returns>True if section exists, false otherwise.</returns>
        public bool ContainsSection(string section) 
        {
            return table.ContainsKey(section);
        }
        /// <summary>
        /// Check if the INI file contains a key and that the key is in a particular section.
        /// </summary>
        /// <param name="section">The section to check.</param>
        /// <param name="key">The key to check in the section.</param>
        /// <returns>True if the key and section exists, false otherwise.</returns>
        public bool ContainsKey(string section, string key) {
            return table.ContainsKey(section) && table[section].ContainsKey(key);
        }
        /// <summary>
        /// Get the value of a key in the specified section.
        /// </summary>
        /// <param name="section">The section the key is in.</param>
        /// <param name="key">The key to get the value from.</param>
        /// <returns>The value associated to the key, or null if not found.</returns>
        public string GetValue(string section, string key) 
        {
            if (!ContainsKey(section, key)) return null;
            return table[section][key];
        }
        /// <summary>
        /// Add a section to the INI file.
        /// </summary>
        /// <param name="section">The section key to add.</param>
        /// <returns>True if it was added, false otherwise.</returns>
        public bool AddSection(string section) 
        {
            try
            {
                table.Add(section, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
            }
            catch { return false; }
            return true;
        }
        /// <summary>
        /// Remove a section from the INI file.
        /// </summary>
        /// <param name="section">The section to remove.</param>
        /// <returns>True if it was removed, false otherwise.</returns>
        public bool RemoveSection(string section)
        {
            return table.Remove(section);
        }
        /// <summary>
        /// Remove a key in a section of the INI file.
        /// </summary>
        /// <param name="section">The section containing the key.</param>
        /// <param name="key">The key to remove.</param>
        /// <returns>True if it was removed, false otherwise.</returns>
        public bool RemoveKey(string section, string key) 
        {
            if (!ContainsSection(section)) return false;
            return table[section].Remove(key);
        }
        /// <summary>
        /// Remove a key's value pair in a section of the INI file.
        /// </summary>
        /// <param name="section">The section containing the key.</param>
        /// <param name="key">The key to remove.</param>
        /// <param name="value">The value to unmap to the key</param>
        /// <returns>True if it was removed, false otherwise.</returns>
        public bool RemoveKey(string section, string key, string value) 
        {
            if (!ContainsKey(section, key)) return false;
            if (string.Equals(value, table[section][key], StringComparison.OrdinalIgnoreCase))
                return table[section].Remove(key);
            return false;
        }
        /// <summary>
        /// Set the value of a key in the specified section.
        /// </summary>
        /// <param name="section">The section the key is under.</param>
        /// <param name="key">The key to set to a value.</param>
        /// <param name="value">The value to set to the key.</param>
        /// <returns>True if the value was set.</returns>
        public bool SetValue(string section, string key, string value) 
        {
            if (!ContainsSection(section)) return false;
            table[section][key] = value;
            return true;
        }
    }
}
