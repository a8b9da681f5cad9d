/*
 * Loads and saves application settings from XML into process-wide static state. The static
 * constructor first fixes the folder and file paths: local app data, common program data, roaming
 * app data and the folder of the executing assembly. It then creates one object for each settings
 * section. Load opens either the user file or the agent file with a forward-only XmlReader, and
 * ReadConfiguration walks the children of the root <configuration> element, writing straight into
 * the shared section objects and server properties. Save rewrites the user file from scratch with
 * only launcher geometry, or, for any other type, edits the agent file in place through
 * UpdateAgentConfig.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using Galdezo.Logger;

namespace Galdezo.Config
{
    /// <summary>
    /// Static holder for every setting. Readers get values through the public getters, and only
    /// this class assigns them, so a setting changes only through the static constructor, Load or
    /// the section objects' own members.
    /// </summary>
    public static class Configuration
    {
        /// <summary>
        /// Runs once, before the first access to any member. Paths are computed here rather than
        /// read from a file, so they exist even when Load is never called or fails.
        /// </summary>
        static Configuration()
        {
            // Set UserPath
            UserPath = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galdezo"));

            // Set AgentPath
            AgentPath = Path.GetDirectoryName(Assembly.GetAssembly(typeof(Configuration)).Location);

            // Set data paths
            DataPath = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CompanyFolder", "DataFolder"));
            // LogsPath, CachePath and TempPath are built from DataPath, so DataPath must be
            // assigned above them; reordering would combine onto a null value.
            LogsPath = Path.GetFullPath(Path.Combine(DataPath, "LogsFolder"));
            CachePath = Path.GetFullPath(Path.Combine(DataPath, "CacheFolder"));
            TempPath = Path.GetFullPath(Path.Combine(DataPath, "TempFolder"));

            // Set config files
            UserConfig = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Galdezo", "UserConfigFile"));
            // AgentConfig, UserHost and ShellAPI hang off AgentPath, the directory of the assembly
            // that defines this class, so moving the binaries moves these files too.
            AgentConfig = Path.Combine(AgentPath, "AgentConfigFile");
            UserHost = Path.Combine(AgentPath, "UserHostFile");
            ShellAPI = Path.Combine(AgentPath, "ShellApiFile");

            // Create configurations
            Deployment = new Deployment();
            // Every section is created up front so that ReadConfiguration and Save can assign into
            // Launcher, Deployment and the others without null checks. A section absent from the
            // XML keeps whatever defaults its constructor sets.
            Launcher = new Launcher();
            Catalog = new Catalog();
            Refresh = new Refresh();
            Branding = new Branding();
            Icon = new Icon();
            Registration = new Registration();
            Login = new Login();
            Cache = new Cache();
            Events = new Events();
            NativeIcons = new NativeIcons();
            Content = new Content();
        }

        /// <summary>
        /// Per-user local folder. Nothing in this class reads or writes it after construction.
        /// </summary>
        public static string UserPath { get; private set; }
        public static string AgentPath { get; private set; }
        public static string DataPath { get; private set; }
        public static string LogsPath { get; private set; }
        public static string CachePath { get; private set; }
        public static string TempPath { get; private set; }
        /// <summary>
        /// Full path of the roaming per-user settings file that Load reads for the User type and
        /// that Save writes for the User type.
        /// </summary>
        public static string UserConfig { get; private set; }
        /// <summary>
        /// Agent settings file next to the assembly, read by Load for any non-User type and edited
        /// in place by UpdateAgentConfig.
        /// </summary>
        public static string AgentConfig { get; private set; }
		public static string UserHost { get; private set; }
		public static string ShellAPI { get; private set; }

        // Configurations
        public static Deployment Deployment { get; private set; }
        public static Launcher Launcher { get; private set; }
        public static Catalog Catalog { get; private set; }
        public static Refresh Refresh { get; private set; }
        public static Branding Branding { get; private set; }
        public static Icon Icon { get; private set; }
        public static Registration Registration { get; private set; }
        public static Login Login { get; private set; }
        public static Cache Cache { get; private set; }
        public static Events Events { get; private set; }
        public static NativeIcons NativeIcons { get; private set; }
	    public static Content Content { get; private set; }
		/// <summary>
		/// Stays null until a Device load meets a &lt;log name="local"&gt; element. AgentLog
		/// likewise needs name="central".
		/// </summary>
		public static Log UserLog { get; private set;}
		public static Log AgentLog { get; private set; }
        /// <summary>
        /// Null means no server was configured or the configured text was not a valid absolute URI.
        /// </summary>
        public static Uri Server { get; private set; } = null;
	    /// <summary>
	    /// These defaults hold until a Device load reads the matching element. A value that fails
	    /// to parse puts the same default back rather than keeping an earlier value.
	    /// </summary>
	    public static bool ResolveDNS { get; private set; } = true;
        public static bool ServerValidation { get; private set; } = true;
        public static bool RestrictServers { get; private set; } = false;
        /// <summary>
        /// Starts as an empty array. A Device load with a non-empty &lt;trustedServers&gt; replaces
        /// it with a new list, while an empty &lt;trustedServers/&gt; leaves the previous value.
        /// </summary>
        public static IEnumerable<string> TrustedServers { get; private set; } = new string[] { };

        /// <summary>
        /// Returns true only when the whole document is read without an exception. Values are
        /// assigned as they are read, so on false the settings read before the failure stay applied
        /// and the rest keep their earlier values.
        /// </summary>
        public static bool Load(ConfigurationType type)
        {
            XmlReader reader = null;

            try
            {
                // Only ConfigurationType.User selects the user file; every other value, Device
                // included, reads the agent file.
                reader = XmlReader.Create(type == ConfigurationType.User ? UserConfig : AgentConfig);

                // Read configuration
                ReadConfiguration(reader, type);
            }
            catch (Exception ex)
            {
                // Any failure is logged at Error level instead of being thrown: a missing file,
                // malformed XML, or a bad value inside a section with no local catch.
                LogManager.Write(LogLevel.Error, "Load " + ex);

                // The reader is still null when XmlReader.Create itself threw, for example when
                // the file does not exist.
                if (reader != null)
                    reader.Close();

                return false;
            }

            // Close reader
            reader.Close();

            // Reached only after ReadConfiguration has consumed the closing </configuration> tag
            // or returned early on an empty root.
            return true;
        }

        // Update Agent Configuration
        private static bool UpdateAgentConfig()
        {
            // Loads the whole agent document so that every element it does not touch is written
            // back unchanged. For each of deployment/enabled, deployment/autostart/enabled,
            // autostart/deployment and autostart/timer it finds the node or appends an empty one,
            // then sets the text from the current Deployment values. For example, a file holding
            // just <configuration/> gains all four nodes. Booleans are written by ToString as
            // "True" or "False", which Convert.ToBoolean reads back regardless of case.
            try
            {
                // Make Configuration
                var xmlConfigDocument = new XmlDocument { XmlResolver = null };

                // Load config
                xmlConfigDocument.Load(AgentConfig);

                // Locate <configuration> node
                var xmlConfigurationNode = xmlConfigDocument.SelectSingleNode("configuration");

                // Check that there is a configuration
                if (xmlConfigurationNode == null)
                    return false;

	            // Find <deployment> node
	            var xmlDeploymentNode = xmlConfigurationNode.SelectSingleNode("deployment");

	            // If no <deployment> node is to be found create one
	            if (xmlDeploymentNode == null)
	            {
		            // Create <deployment> node
		            xmlDeploymentNode = xmlConfigDocument.CreateElement("deployment");

		            // Append <deployment> node
		            xmlConfigurationNode.AppendChild(xmlDeploymentNode);
	            }

	            // Find <enabled> node
	            var xmlEnabledNode = xmlDeploymentNode.SelectSingleNode("enabled");

	            // If no <enabled> node is to be found create one
	            if (xmlEnabledNode == null)
	            {
		            // Create <enabled> node
		            xmlEnabledNode = xmlConfigDocument.CreateElement("enabled");

		            // Append <enabled> node
		            xmlDeploymentNode.AppendChild(xmlEnabledNode);
	            }

	            // Update <enabled> node inner Text
	            xmlEnabledNode.InnerText = Deployment.Enabled.ToString();

				// Find <autostart> node
				var xmlAutostartNode = xmlDeploymentNode.SelectSingleNode("autostart");

				// If no <autostart> node is to be found create one
				if (xmlAutostartNode == null)
				{
					// Create <autostart> node
					xmlAutostartNode = xmlConfigDocument.CreateElement("autostart");

					// Append <autstart> node
					xmlDeploymentNode.AppendChild(xmlAutostartNode);
				}

				// Find <enabled> node for autostart
				xmlEnabledNode = xmlAutostartNode.SelectSingleNode("enabled");

				// If no <enabled> node for autostart then create one
				if (xmlEnabledNode == null)
				{
					// Create <enabled> node
					xmlEnabledNode = xmlConfigDocument.CreateElement("enabled");

					// Append <enabled> node
					xmlAutostartNode.AppendChild(xmlEnabledNode);
				}

				// Update <enabled> node Text
				xmlEnabledNode.InnerText = Deployment.AutoStart.Enabled.ToString();


				// Find <deploymnet> node for autostart
				var xmlDeploymentNodeAutostart = xmlAutostartNode.SelectSingleNode("deployment");

				// If no <deployment> node for autostart then create one
				if (xmlDeploymentNodeAutostart == null)
				{
					// Create <deployment> node
					xmlDeploymentNodeAutostart = xmlConfigDocument.CreateElement("deployment");

					// Append <deployment> node
					xmlAutostartNode.AppendChild(xmlDeploymentNodeAutostart);
				}

				// Update <deployment> node Text
				xmlDeploymentNodeAutostart.InnerText = Deployment.AutoStart.Deployment;


				// Find <timer> node for autostart
				var xmlTimerNode = xmlAutostartNode.SelectSingleNode("timer");

				// If no <timer> node for autostart then create one
				if (xmlTimerNode == null)
				{
					// Create <timer> node
					xmlTimerNode = xmlConfigDocument.CreateElement("timer");

					// Append <timer> node
					xmlAutostartNode.AppendChild(xmlTimerNode);
				}

				// Update <timer> node Text
				xmlTimerNode.InnerText = Deployment.AutoStart.Timer.ToString();

	            // Save config
	            xmlConfigDocument.Save(AgentConfig);

                // True means the document was saved. A file without a <configuration> root instead
                // returns false through the early return, with nothing written and nothing logged.
                return true;
            }
            catch (Exception ex)
            {
                // Covers load, XPath and save errors alike; the file on disk keeps its earlier
                // content unless Save itself failed partway.
                LogManager.Write(LogLevel.Error, "Save " + ex.ToString());
                // Callers only see false; the exception detail exists only in the log entry.
                return false;
            }
        }

        // Save Configurations
        public static bool Save(ConfigurationType type)
        {
            // Only User writes the user file here. Any other type goes to UpdateAgentConfig, which
            // never touches the user file.
            switch (type)
            {
                case ConfigurationType.User:
                    break;
                default:
                    return UpdateAgentConfig();
            }

            // Declared outside the try so that the catch can close a writer that was opened before
            // the failure.
            XmlWriter writer = null;

            // The user file is regenerated from nothing each time, so it ends up holding only the
            // launcher element and loses any other content it had.
            try
            {
                // Get Directory for UserConfig
                var directory = Path.GetDirectoryName(UserConfig);

                // Check that the Directory we are trying to write the configuration file to exists
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // Create/Update Config
                writer = XmlWriter.Create(UserConfig);

                // Write Config Start
                writer.WriteStartElement("configuration");

                // Write Launcher Config
                writer.WriteStartElement("launcher");
                // Geometry is written only when all four values are set. With X=10 and Y=20 but no
                // Height, an empty <launcher/> is written, and the next load leaves all four
                // unset.
                if (Launcher.X.HasValue && Launcher.Y.HasValue && Launcher.Height.HasValue && Launcher.Width.HasValue)
                {
                    // ToString on a nullable int that has a value gives just the number, e.g.
                    // "10", which the launcher branch of ReadConfiguration parses back with
                    // Convert.ToInt32.
                    writer.WriteElementString("x", Launcher.X.ToString());
                    writer.WriteElementString("y", Launcher.Y.ToString());
                    writer.WriteElementString("height", Launcher.Height.ToString());
                    writer.WriteElementString("width", Launcher.Width.ToString());
                }
                // The outer closing tag follows, giving
                // <configuration><launcher>...</launcher></configuration> as the whole document.
                writer.WriteEndElement();

                // Write Config End
                writer.WriteEndElement();
            }
            catch (Exception ex)
            {
                // The writer may already have created the file before the failure, so the user
                // file can be left incomplete when false is returned.
                LogManager.Write(LogLevel.Error, "Save " + ex);

                // Null when XmlWriter.Create threw, for example because the path could not be
                // opened.
                if (writer != null)
                    writer.Close();

                return false;
            }

            // Closing flushes the buffered XML to disk; without it the written elements might
            // never reach the file.
            writer.Close();

            // True only after the writer has been closed.
            return true;
        }

        /// <summary>
        /// Expects a reader placed before the root element and leaves it after
        /// &lt;/configuration&gt;. Elements marked Device-only are skipped for the User type, so a
        /// user file can set at most the launcher values. Unknown elements are skipped whole, at
        /// every level.
        /// </summary>
        private static void ReadConfiguration(XmlReader reader, ConfigurationType type)
        {
            // Read <configuration> node
            if (reader.MoveToContent() != XmlNodeType.Element)
                return;

            // IsEmptyElement must be captured before ReadStartElement, because after that call the
            // reader has moved past the start tag and can no longer report it.
            var isConfigurationEmpty = reader.IsEmptyElement;
            // Throws if the root is not named configuration; Load catches that and returns false.
            reader.ReadStartElement("configuration");

            // An empty <configuration/> has no end tag, so returning here avoids the
            // ReadEndElement at the bottom, which would fail.
            if (isConfigurationEmpty)
                return;

            // Each branch must consume its whole element so that MoveToContent lands on the next
            // sibling. The loop stops when it reaches the closing </configuration> tag.
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                // The same element name can appear more than once; each <log> creates a new Log
                // and replaces the earlier one of the same kind.
                if (type == ConfigurationType.Device && reader.Name == "log")
                {
                    var isEmpty = reader.IsEmptyElement;

                    // Attributes belong to the start tag, so the name is read before
                    // ReadStartElement moves off it. The comparison ignores case, so "Local" and
                    // "LOCAL" both match.
                    var logType = reader.GetAttribute("name");
                    Log log = null;

                    // Local
                    if (string.Equals(logType, "local", StringComparison.OrdinalIgnoreCase))
                    {
                        // Assigned to both the static property and the local, so the child loop
                        // below fills in the same object that UserLog exposes. The path set here
                        // is only a default that a <path> child can replace.
                        UserLog = log = new Log
                        {
                            Path = @"%localappdata%\Galdezo\logs\user.log"
                        };
                    }

                    // Central
                    else if (string.Equals(logType, "central", StringComparison.OrdinalIgnoreCase))
                    {
                        // Same pattern for the central log: AgentLog gets the object before its
                        // children are read.
                        AgentLog = log = new Log
                        {
                            Path = @"%programdata%\Galdezo Technologies\data\logs\galdezo-agent.log"
                        };
                    }

                    // Log 
                    if (log != null)
                    {
                        // The start tag is consumed only after a known name has been matched; for
                        // an unknown name the else branch skips the whole element in a single
                        // call.
                        reader.ReadStartElement("log");

                        if (isEmpty)
                        {
                            reader.Skip();
                        }
                        else
                        {
                            // The level text is matched to LogLevel ignoring case. The integer
                            // children use ReadElementContentAsInt, so a non-numeric value throws,
                            // and with no local catch Load returns false.
                            while (reader.MoveToContent() == XmlNodeType.Element)
                            {
                                if (reader.Name == "path")
                                    log.Path = reader.ReadElementContentAsString("path", "");
                                else if (reader.Name == "level")
                                    log.Level = (LogLevel)Enum.Parse(typeof(LogLevel), reader.ReadElementContentAsString("level", ""), true);
                                else if (reader.Name == "rotateCount")
                                    log.RotateCount = reader.ReadElementContentAsInt();
                                else if (reader.Name == "rotateSize")
                                    log.RotateSize = reader.ReadElementContentAsInt();
                                else
                                    reader.Skip();
                            }

                            // Consumes </log> so that the outer loop resumes at the next sibling.
                            reader.ReadEndElement();
                        }
                    }

                    else
                    {
                        // Skips a <log> whose name attribute is missing or matches neither kind,
                        // children included.
                        reader.Skip();
                    }
                }
                else if (type == ConfigurationType.Device && reader.Name == "server")
                {
	                // The text must form an absolute URI, otherwise the Uri constructor throws and
	                // Server is reset to null, clearing any value from an earlier element.
	                try { Server = new Uri(reader.ReadElementContentAsString("server", "")); }
					catch { Server = null; }
                }
	            else if (type == ConfigurationType.Device && reader.Name == "resolveDNS")
	            {
		            // Convert.ToBoolean accepts only "true" or "false", ignoring case and
		            // surrounding spaces. Text such as "1" or "yes" throws, and the catch puts
		            // back the default.
		            try { ResolveDNS = Convert.ToBoolean(reader.ReadElementContentAsString("resolveDNS", "")); }
		            catch { ResolveDNS = true; }
	            }
	            else if (type == ConfigurationType.Device && reader.Name == "serverValidation")
	            {
		            // Same parsing rule as above; bad text falls back to true.
		            try { ServerValidation = Convert.ToBoolean(reader.ReadElementContentAsString("serverValidation", "")); }
		            catch { ServerValidation = true; }
	            }
	            else if (type == ConfigurationType.Device && reader.Name == "restrictServers")
	            {
		            // Same parsing rule; bad text falls back to false.
		            try { RestrictServers = Convert.ToBoolean(reader.ReadElementContentAsString("restrictServers", "")); }
		            catch { RestrictServers = false; }
	            }
	            else if (type == ConfigurationType.Device && reader.Name == "trustedServers")
	            {
		            // Create e list of trusted servers
		            var trustedServers = new List<string>();

		            // Empty check for tag
		            var isEmpty = reader.IsEmptyElement;

		            // Read start Element
		            reader.ReadStartElement();

		            // Ensure we don't have to read the whole tag
		            if (isEmpty)
		            {
			            // Skip reader
			            reader.Skip();
		            }
		            else
		            {
			            // Read until next element
			            while (reader.MoveToContent() == XmlNodeType.Element)
			            {
				            // Each child has its own catch, so one unreadable <server> is dropped
				            // while the others are kept. Non-server children are skipped.
				            try
				            {
					            // Check if the element is a "server" element, because it's deserializable
					            if (reader.Name == "server")
						            trustedServers.Add(reader.ReadElementContentAsString("server", ""));
					            else
						            reader.Skip();

				            }
				            catch { /* ignore */ }
			            }

			            // Set the list also if we ignored some servers
			            TrustedServers = trustedServers;

			            // Read end element
			            reader.ReadEndElement();
		            }
	            }
	            else if (reader.Name == "launcher" || reader.Name == "applauncher")
                {
                    // Both launcher and applauncher fill the same Launcher object. The x, y,
                    // height, width and state children are read for every type, which lets the
                    // user file restore the geometry written by Save; the other children apply
                    // only to Device.
                    var isEmpty = reader.IsEmptyElement;
                    reader.ReadStartElement();

                    if (isEmpty)
                    {
                        reader.Skip();
                    }
                    else
                    {
                        while (reader.MoveToContent() == XmlNodeType.Element)
                        {
                            // A bad value is swallowed per child. With <x>abc</x> the element text
                            // is read, Convert.ToInt32 throws, Launcher.X keeps its earlier value,
                            // and the loop moves on to the next child.
                            try
                            {
                                // Values are not checked against any range; negative or zero
                                // coordinates and sizes are stored as given.
                                if (reader.Name == "x")
                                    Launcher.X = Convert.ToInt32(reader.ReadElementContentAsString("x", ""));
                                else if (reader.Name == "y")
                                    Launcher.Y = Convert.ToInt32(reader.ReadElementContentAsString("y", ""));
                                else if (reader.Name == "height")
                                    Launcher.Height = Convert.ToInt32(reader.ReadElementContentAsString("height", ""));
                                else if (reader.Name == "width")
                                    Launcher.Width = Convert.ToInt32(reader.ReadElementContentAsString("width", ""));
                                else if (type == ConfigurationType.Device && reader.Name == "close")
									Launcher.Close = Convert.ToBoolean(reader.ReadElementContentAsString("close", ""));
                                else if (type == ConfigurationType.Device && reader.Name == "enabled")
									Launcher.Enabled = Convert.ToBoolean(reader.ReadElementContentAsString("enabled", ""));
								else if (type == ConfigurationType.Device && reader.Name == "start")
									Launcher.Start = Convert.ToBoolean(reader.ReadElementContentAsString("start", ""));
								else if (type == ConfigurationType.Device && reader.Name == "startConnected")
									Launcher.StartConnected = Convert.ToBoolean(reader.ReadElementContentAsString("startConnected", ""));
								else if (type == ConfigurationType.Device && reader.Name == "tiles")
									Launcher.Tiles = Convert.ToBoolean(reader.ReadElementContentAsString("tiles", ""));
								else if (type == ConfigurationType.Device && reader.Name == "minimal")
									Launcher.Minimal = Convert.ToBoolean(reader.ReadElementContentAsString("minimal", ""));
								else if (type == ConfigurationType.Device && reader.Name == "contextMenu")
									Launcher.ContextMenu = Convert.ToBoolean(reader.ReadElementContentAsString("contextMenu", ""));
								else if (type == ConfigurationType.Device && reader.Name == "sideMenu")
									Launcher.SideMenu = reader.ReadElementContentAsString("sideMenu", "");
                                else if (reader.Name == "state")
                                    Launcher.State = Convert.ToInt32(reader.ReadElementContentAsInt("state", ""));
                                else
                                    reader.Skip();
                            }
                            catch { /* ignore */ }
                        }

                        // Consumes the launcher or applauncher end tag, whichever name opened the
                        // element.
                        reader.ReadEndElement();
                    }
                }
                else if (type == ConfigurationType.Device && reader.Name == "icon")
                {
                    // From here on, the section readers have no local catch. A single unparsable
                    // value aborts the whole Load, which returns false, while the values assigned
                    // before it stay set.
                    var isEmpty = reader.IsEmptyElement;
                    reader.ReadStartElement("icon");

                    if (isEmpty)
                    {
                        reader.Skip();
                    }
                    else
                    {
                        while (reader.MoveToContent() == XmlNodeType.Element)
                        {
                            // Unlike the launcher branch, bad text such as "maybe" throws out to
                            // Load.
                            if (reader.Name == "exit")
                                Icon.Exit = Convert.ToBoolean(reader.ReadElementContentAsString("exit", ""));
                            else
                                reader.Skip();
                        }

                        reader.ReadEndElement();
                    }
                }
                else if (type == ConfigurationType.Device && reader.Name == "content")
                {
                    // The content section reads a single boolean child and skips everything else.
                    var isEmpty = reader.IsEmptyElement;
                    reader.ReadStartElement("content");

                    if (isEmpty)
                    {
                        reader.Skip();
                    }
                    else
                    {
                        while (reader.MoveToContent() == XmlNodeType.Element)
                        {
                            // Same boolean parsing as the other flags; a failure aborts the load.
                            if (reader.Name == "hash")
                                Content.Hash = Convert.ToBoolean(reader.ReadElementContentAsString("hash", ""));
                            else
                                reader.Skip();
                        }

                        reader.ReadEndElement();
                    }
                }
                else if (type == ConfigurationType.Device && reader.Name == "refresh")
                {
                    // Refresh takes a manual flag and an integer interval.
                    var isEmpty = reader.IsEmptyElement;
                    reader.ReadStartElement("refresh");

                    if (isEmpty)
                    {
                        reader.Skip();
                    }
                    else
                    {
                        while (reader.MoveToContent() == XmlNodeType.Element)
                        {
                            // Interval goes through Convert.ToInt32, so "30" gives 30, and "30s"
                            // or a value beyond the Int32 range throws to Load.
                            if (reader.Name == "manual")
                                Refresh.Manual = Convert.ToBoolean(reader.ReadElementContentAsString("manual", ""));
                            else if (reader.Name == "interval")
                                Refresh.Interval = Convert.ToInt32(reader.ReadElementContentAsString("interval", ""));
                            else
                                reader.Skip();
                        }

                        reader.ReadEndElement();
                    }
                }
                else if (type == ConfigurationType.Device && (reader.Name == "credential" || reader.Name == "registration"))
                {
                    // Credential and registration are two names for the same section; if both are
                    // present the later values overwrite the earlier ones.
                    var isEmpty = reader.IsEmptyElement;
                    reader.ReadStartElement();

                    if (isEmpty)
                    {
                        reader.Skip();
                    }
                    else
                    {
                        while (reader.MoveToContent() == XmlNodeType.Element)
                        {
                            // The type is read as an integer and cast, so any integer is stored,
                            // even one that matches no named RegistrationType member.
                            if (reader.Name == "type")
                                Registration.Type = (RegistrationType)reader.ReadElementContentAsInt();
                            else if (reader.Name == "username")
                                Registration.Username = reader.ReadElementContentAsString();
                            else if (reader.Name == "password")
                                Registration.Password = reader.ReadElementContentAsString();
                            else
                                reader.Skip();
                        }

                        reader.ReadEndElement();
                    }
                }
                else if (type == ConfigurationType.Device && reader.Name == "branding")
                {
                    // Branding strings are stored as read, and an empty element gives an empty
                    // string.
                    var isEmpty = reader.IsEmptyElement;
                    reader.ReadStartElement("branding");

                    if (isEmpty)
                    {
                        reader.Skip();
                    }
                    else
                    {
                        while (reader.MoveToContent() == XmlNodeType.Element)
                        {
                            if (reader.Name == "name")
                                Branding.Name = reader.ReadElementContentAsString("name", "");
                            else if (reader.Name == "icon")
                                Branding.Icon = reader.ReadElementContentAsString("icon", "");
                            else
                                reader.Skip();
                        }

                        reader.ReadEndElement();
                    }
                }
                else if (type == ConfigurationType.Device && reader.Name == "events")
                {
                    // Events takes two boolean flags; other children are skipped.
                    var isEmpty = reader.IsEmptyElement;
                    reader.ReadStartElement("events");

                    if (isEmpty)
                    {
                        reader.Skip();
                    }
                    else
                    {
                        while (reader.MoveToContent() == XmlNodeType.Element)
                        {
                            if (reader.Name == "enabled")
                                Events.Enabled = Convert.ToBoolean(reader.ReadElementContentAsString("enabled", ""));
                            else if (reader.Name == "primary")
                                Events.Primary = Convert.ToBoolean(reader.ReadElementContentAsString("primary", ""));
                            else
                                reader.Skip();
                        }

                        reader.ReadEndElement();
                    }
                }
                else if (type == ConfigurationType.Device && reader.Name == "nativeIcons")
                {
                    // NativeIcons uses the same enabled and primary pair as events.
                    var isEmpty = reader.IsEmptyElement;
                    reader.ReadStartElement("nativeIcons");

                    if (isEmpty)
                    {
                        reader.Skip();
                    }
                    else
                    {
                        while (reader.MoveToContent() == XmlNodeType.Element)
                        {
                            if (reader.Name == "enabled")
                                NativeIcons.Enabled = Convert.ToBoolean(reader.ReadElementContentAsString("enabled", ""));
                            else if (reader.Name == "primary")
                                NativeIcons.Primary = Convert.ToBoolean(reader.ReadElementContentAsString("primary", ""));
                            else
                                reader.Skip();
                        }

                        reader.ReadEndElement();
                    }
                }
                else if (type == ConfigurationType.Device && reader.Name == "login")
                {
                    // Login also sets SSO, as the top-level <sso> element does; whichever of the
                    // two comes later in the document wins.
                    var isEmpty = reader.IsEmptyElement;
                    reader.ReadStartElement("login");

                    if (isEmpty)
                    {
                        reader.Skip();
                    }
                    else
                    {
                        while (reader.MoveToContent() == XmlNodeType.Element)
                        {
                            if (reader.Name == "enabled")
                                Login.Enabled = Convert.ToBoolean(reader.ReadElementContentAsString("enabled", ""));
                            else if (reader.Name == "sso")
                                Login.SSO = Convert.ToBoolean(reader.ReadElementContentAsString("sso", ""));
                            else if (reader.Name == "identitysource")
                                Login.IdentitySource = reader.ReadElementContentAsString("identitysource", "");
                            else
                                reader.Skip();
                        }

                        reader.ReadEndElement();
                    }
                }
                else if (type == ConfigurationType.Device && reader.Name == "deployment")
                {
                    // This parses the same nodes that UpdateAgentConfig writes, along with start,
                    // events, cancel and reboot, which are read here but never written back.
                    var isEmpty = reader.IsEmptyElement;
                    reader.ReadStartElement("deployment");

                    if (isEmpty)
                    {
                        reader.Skip();
                    }
                    else
                    {
                        while (reader.MoveToContent() == XmlNodeType.Element)
                        {
                            // Reboot text is matched to DeploymentReboot ignoring case; an unknown
                            // name makes Enum.Parse throw, which aborts the load.
                            if (reader.Name == "enabled")
                                Deployment.Enabled = Convert.ToBoolean(reader.ReadElementContentAsString("enabled", ""));
                            else if (reader.Name == "start")
                                Deployment.Start = Convert.ToBoolean(reader.ReadElementContentAsString("start", ""));
                            else if (reader.Name == "events")
                                Deployment.Events = Convert.ToBoolean(reader.ReadElementContentAsString("events", ""));
                            else if (reader.Name == "cancel")
                                Deployment.Cancel = Convert.ToBoolean(reader.ReadElementContentAsString("cancel", ""));
                            else if (reader.Name == "reboot")
                                Deployment.Reboot = (DeploymentReboot)Enum.Parse(typeof(DeploymentReboot), reader.ReadElementContentAsString("reboot", ""), true);
                            else if (reader.Name == "autostart")
                            {
                                // The nested autostart element needs its own empty-tag check,
                                // because <autostart/> has no end tag to consume.
                                var ignoreEmpty = reader.IsEmptyElement;

                                reader.ReadStartElement("autostart");

                                if (ignoreEmpty)
                                {
                                    reader.Skip();
                                }
                                else
                                {
                                    while (reader.MoveToContent() == XmlNodeType.Element)
                                    {
                                        // The timer goes through Convert.ToInt32 and the
                                        // deployment text is stored unchanged; these are the same
                                        // three values UpdateAgentConfig later writes back.
                                        if (reader.Name == "enabled")
                                            Deployment.AutoStart.Enabled = Convert.ToBoolean(reader.ReadElementContentAsString("enabled", ""));
                                        else if (reader.Name == "deployment")
                                            Deployment.AutoStart.Deployment = reader.ReadElementContentAsString("deployment", "");
                                        else if (reader.Name == "timer")
                                            Deployment.AutoStart.Timer = Convert.ToInt32(reader.ReadElementContentAsString("timer", ""));
                                        else
                                            reader.Skip();
                                    }

                                    // Consumes </autostart> so that the deployment loop continues
                                    // with the next sibling.
                                    reader.ReadEndElement();
                                }
                            }
                            else
                                reader.Skip();
                        }

                        // Consumes </deployment> and hands control back to the top-level loop.
                        reader.ReadEndElement();
                    }
                }
                else if (type == ConfigurationType.Device && reader.Name == "sso")
                {
                    // A shorthand for the same Login.SSO flag as <login><sso>.
                    Login.SSO = Convert.ToBoolean(reader.ReadElementContentAsString("sso", ""));
                }
                else
                {
                    // Catches unknown element names, and every Device-only element when reading
                    // the user file.
                    reader.Skip();
                }
            }

            // Consumes </configuration>, leaving the reader after the root element for Load to
            // close.
            reader.ReadEndElement();
        }
    }
}
