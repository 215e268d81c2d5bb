/*
 * Saves a connection and its messages with Helper.Save, then reads them back with Helper.Load. The
 * reload must give one template with an empty Id, the same connection type, address and port, and
 * every message's id and text in order. Save and Load work on Config.xml in the user's application
 * data, so the file and folder are put back as they were found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ARAS.TioTestTool
{
    public class TemplateTests
    {
        [Fact]
        public void SaveThenLoadGivesBackConnectionAndMessages()
        {
            // Helper's own location under the user's application data, kept as it was found.
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ARAS\TIO Test Tool";
            string file = dir + "\\Config.xml";
            bool dirExisted = Directory.Exists(dir);
            string old = File.Exists(file) ? File.ReadAllText(file) : null;
            var saved = new Message(Guid.NewGuid(), "[STX]hallo");
            // A row made with flags starts with empty text, so it must come back with "" as its
            // text.
            var added = new Message(true, false);
            var messages = new List<Message> { saved, added };
            try
            {
                Helper.Save(new TelnetClient("127.0.0.1", 5123), messages);
                Template template = Assert.Single(Helper.Load());
                Assert.Equal(Guid.Empty, template.Id);
                var client = Assert.IsType<TelnetClient>(template.Connection);
                Assert.Equal("127.0.0.1", client.IPAddress);
                Assert.Equal(5123, client.Port);
                Assert.Equal(new[] { (saved.Id, "[STX]hallo"), (added.Id, "") },
                    template.Messages.ConvertAll(m => (m.Id, m.IPMessage)));

                // Load still returns a single template after this second save, so each Save
                // replaces the earlier one.
                Helper.Save(new TelnetServer(5124), messages);
                var server = Assert.IsType<TelnetServer>(Assert.Single(Helper.Load()).Connection);
                Assert.Equal(5124, server.ListenerPort);
            }
            finally
            {
                // The file is deleted only if it did not exist before; otherwise its earlier
                // content is written back.
                if (old == null) File.Delete(file); else File.WriteAllText(file, old);
                // Removes the folder only when this test created it.
                if (!dirExisted) Directory.Delete(dir);
            }
        }
    }
}
