/*
 * Translates control characters to bracketed names and back, saves and loads Config.xml in the
 * application data folder, and exports log messages as text. Save writes the license string plus
 * one default template holding the connection configuration and messages. Load restores the
 * license string and rebuilds Template objects from every saved template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace ARAS.TioTestTool
{
    /// <summary>
    /// Class to hold static helper methods.
    /// </summary>
    static class Helper
    {
        private static string DataLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ARAS\TIO Test Tool";
        /// <summary>
        /// Names every code from 0 to 31, so the reverse lookup in GetTextWithAscii always finds a
        /// key.
        /// </summary>
        private static Dictionary<string, byte> AsciiSymbols = new Dictionary<string, byte>
        {
            { "[NULL]", 0 },
            { "[SOH]", 1 },
            { "[STX]", 2 },
            { "[ETX]", 3 },
            { "[EOT]", 4 },
            { "[ENQ]", 5 },
            { "[ACK]", 6 },
            { "[BEL]", 7 },
            { "[BS]", 8 },
            { "[HT]", 9 },
            { "[LF]", 10 },
            { "[VT]", 11 },
            { "[FF]", 12 },
            { "[CR]", 13 },
            { "[SO]", 14 },
            { "[SI]", 15 },
            { "[DLE]", 16 },
            { "[DC1]", 17 },
            { "[DC2]", 18 },
            { "[DC3]", 19 },
            { "[DC4]", 20 },
            { "[NAK]", 21 },
            { "[SYN]", 22 },
            { "[ETB]", 23 },
            { "[CAN]", 24 },
            { "[EM]", 25 },
            { "[SUB]", 26 },
            { "[ESC]", 27 },
            { "[FS]", 28 },
            { "[GS]", 29 },
            { "[RS]", 30 },
            { "[US]", 31 },
        };

        /// <summary>
        /// Get the display name with ascii characters as '[ascii]' in stead of its ascii value.
        /// </summary>
        /// <param name="Text">Text to convert</param>
        /// <returns>Converted text</returns>
        internal static string GetTextWithAscii(string Text)
        {
            string s = "";
            foreach (char c in Text)
            {
                if (c < 32)
                {
                    // Scans the table for the name, so "A\r\n" becomes "A[CR][LF]". Character 127
                    // and above pass through unchanged.
                    s += AsciiSymbols.FirstOrDefault(x => x.Value == (byte)c).Key;
                }
                else
                {
                    s += c.ToString();
                }
            }
            return s;
        }

        /// <summary>
        /// Replaces ascii names by their original ascii values.
        /// </summary>
        /// <param name="Text">Text to convert.</param>
        /// <returns>Converted text</returns>
        internal static string ReplaceAsciiSymbols(string Text)
        {
            foreach (KeyValuePair<string, byte> ascii in AsciiSymbols)
            {
                // Text the user typed literally, such as "[CR]", also becomes a control character,
                // so the two conversions round-trip only when no such names occur in the original
                // text.
                Text = Text.Replace(ascii.Key, ((char)ascii.Value).ToString());
            }
            return Text;
        }

        /// <summary>
        /// Save the users changes to the Config file.
        /// </summary>
        /// <param name="Connection">Current TIO connection</param>
        /// <param name="Messages">Message list</param>
        internal static void Save(ITioConnection Connection, List<Message> Messages)
        {
            // The folder must exist before doc.Save below.
            if(!System.IO.Directory.Exists(DataLocation))
            {
                System.IO.Directory.CreateDirectory(DataLocation);
            }

            XElement Config = new XElement("Config");

            XElement General = new XElement("General",
                new XAttribute("LicenseString", AppLifeSign.LicenseString));
            
            XElement Templates = new XElement("Templates");
            // Save always writes exactly this one template, replacing any others Load may have
            // read.
            XElement Template = new XElement("Template", 
                new XAttribute("Id", Guid.Empty), 
                new XAttribute("Name", "Default"));

            XElement MessagesElem = new XElement("Messages");
            foreach(Message m in Messages)
            {
                MessagesElem.Add(new XElement("Message",
                    new XAttribute("Id", m.Id),
                    new XAttribute("Text", m.Text)));
            }

            // The connection's configuration is placed in the template ahead of the messages.
            Template.Add(Connection.GetConfig);
            Template.Add(MessagesElem);
            
            Templates.Add(Template);

            Config.Add(General);
            Config.Add(Templates);

            XDocument doc = new XDocument(
                        new XDeclaration("1.0", "utf8", "yes"),
                        new XElement(Config)
                    );
            // Overwrites any existing Config.xml.
            doc.Save(DataLocation + "\\Config.xml");
        }

        /// <summary>
        /// Writes one "HH:mm:ss.fff;text" line per message, with no date, and replaces the file's
        /// contents.
        /// </summary>
        internal static void Export(List<LogMessage> LogMessages, string FileName)
        {
            StringBuilder SB = new StringBuilder();
            foreach(LogMessage m in LogMessages)
            {
                SB.AppendLine($"{m.LogTime.ToString("HH:mm:ss.fff")};{m.DisplayText}");
            }
            System.IO.File.WriteAllText(FileName, SB.ToString());
        }

        /// <summary>
        /// Load the saved templates from the Config file.
        /// </summary>
        /// <returns>Loaded templates</returns>
        internal static List<Template> Load()
        {
            List<Template> Templates = new List<Template>();
            string filename = DataLocation + "\\Config.xml";
            if (System.IO.File.Exists(filename))
            {
                // When no file exists, an empty list is returned. Once the file exists, a
                // Templates element is expected, and a General element must carry the
                // LicenseString attribute.
                XElement root = XElement.Load(filename);
                XElement General = root.Element("General");
                if (General != null)
                {
                    // Restores the license so IsValidLicense can check it before, or without, a
                    // reply from Send.
                    AppLifeSign.LicenseString = General.Attribute("LicenseString").Value;
                }
                foreach (XElement Template in root.Element("Templates").Elements("Template"))
                {
                    Templates.Add(new Template(Template));
                }
            }
            return Templates;
        }
    }
}
