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
        private static Dictionary<string, byte> AsciiSymbols = new Dictionary<string, byte>
        {
            { "[NULL]", (byte) 0 },
            { "[SOH]", (byte) 1 },
            { "[STX]", (byte) 2 },
            { "[ETX]", (byte) 3 },
            { "[EOT]", (byte) 4 },
            { "[ENQ]", (byte) 5 },
            { "[ACK]", (byte) 6 },
            { "[BEL]", (byte) 7 },
            { "[BS]", (byte) 8 },
            { "[HT]", (byte) 9 },
            { "[LF]", (byte) 10 },
            { "[VT]", (byte) 11 },
            { "[FF]", (byte) 12 },
            { "[CR]", (byte) 13 },
            { "[SO]", (byte) 14 },
            { "[SI]", (byte) 15 },
            { "[DLE]", (byte) 16 },
            { "[DC1]", (byte) 17 },
            { "[DC2]", (byte) 18 },
            { "[DC3]", (byte) 19 },
            { "[DC4]", (byte) 20 },
            { "[NAK]", (byte) 21 },
            { "[SYN]", (byte) 22 },
            { "[ETB]", (byte) 23 },
            { "[CAN]", (byte) 24 },
            { "[EM]", (byte) 25 },
            { "[SUB]", (byte) 26 },
            { "[ESC]", (byte) 27 },
            { "[FS]", (byte) 28 },
            { "[GS]", (byte) 29 },
            { "[RS]", (byte) 30 },
            { "[US]", (byte) 31 },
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
            if(!System.IO.Directory.Exists(DataLocation))
            {
                System.IO.Directory.CreateDirectory(DataLocation);
            }

            XElement Config = new XElement("Config");

            XElement General = new XElement("General",
                new XAttribute("LicenseString", AppLifeSign.LicenseString));
            
            XElement Templates = new XElement("Templates");
            XElement Template = new XElement("Template", 
                new XAttribute("Id", "00000000-0000-0000-0000-000000000000"), 
                new XAttribute("Name", "Default"));

            XElement MessagesElem = new XElement("Messages");
            foreach(Message m in Messages)
            {
                MessagesElem.Add(new XElement("Message",
                    new XAttribute("Id", m.Id),
                    new XAttribute("Text", m.Text)));
            }

            Template.Add(Connection.GetConfig);
            Template.Add(MessagesElem);
            
            Templates.Add(Template);

            Config.Add(General);
            Config.Add(Templates);

            XDocument doc = new XDocument(
                        new XDeclaration("1.0", "utf8", "yes"),
                        new XElement(Config)
                    );
            doc.Save(DataLocation + "\\Config.xml");
        }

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
                XElement root = XElement.Load(filename);
                XElement General = root.Element("General");
                if (General != null)
                {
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
