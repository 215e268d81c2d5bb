/*
 * Declares two delegate types: one carrying a log message, one taking no arguments.
 */
using ARAS.TioTestTool.Properties;
using System.Management;
using System.Net.Http;

namespace ARAS.TioTestTool
{
    public delegate void LogHandler(string LogMessage);
    public delegate void AppLifeSignDone();
}
