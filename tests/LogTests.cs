/*
 * Checks that LogMessage shows control bytes as bracket names while its ascii flag is true.
 * SetDisplay(false) shows the raw text and raises PropertyChanged for "DisplayText". Export writes
 * one line per message as the HH:mm:ss.fff time, a semicolon, and the raw text.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ARAS.TioTestTool
{
    public class LogTests
    {
        [Fact]
        public void DisplayTextFollowsAsciiBoxAndExportWritesALineAMessage()
        {
            var message = new LogMessage("\u0002abc\u0003", true);
            Assert.Equal("[STX]abc[ETX]", message.DisplayText);
            string changed = null;
            message.PropertyChanged += (s, e) => changed = e.PropertyName;
            message.SetDisplay(false);
            Assert.Equal("\u0002abc\u0003", message.DisplayText);
            Assert.Equal("DisplayText", changed);

            var other = new LogMessage("x", false);
            string file = Path.GetTempFileName();
            try
            {
                // Export writes the raw text even for a message whose display shows bracket names.
                Helper.Export(new List<LogMessage> { message, other }, file);
                Assert.Equal(new[] {
                    message.LogTime.ToString("HH:mm:ss.fff") + ";\u0002abc\u0003",
                    other.LogTime.ToString("HH:mm:ss.fff") + ";x" }, File.ReadAllLines(file));
            }
            finally
            {
                // The temporary file is removed even when an assertion fails.
                File.Delete(file);
            }
        }
    }
}
