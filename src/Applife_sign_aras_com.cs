/*
 * Identifies the machine from hardware and OS properties read through WMI, reports each
 * application start to a licensing server, and checks the license string that server returns.
 * SendAsync stores the app name and fallback end date, then runs Send on a new thread. Send
 * computes the fingerprint, merges in start times saved in start.log and posts them as JSON. On
 * success it keeps the returned license string and deletes the log; otherwise it rewrites the log
 * for the next attempt. IsValidLicense decrypts LicenseString with DecryptString and compares its
 * MID field with a freshly computed fingerprint and its end date with now; the identifier list is
 * built once and shared by these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Management;
using System.IO;
using System.Security.Cryptography;

namespace ARAS.TioTestTool
{
    /// <summary>
    /// Class to send a 'LifeSign' to the activation server.
    /// </summary>
    internal static class AppLifeSign
    {
        /// <summary>
        /// Raised at the end of Send whether or not the server answered, so handlers run on the
        /// background thread, not on the caller's.
        /// </summary>
        internal static event AppLifeSignDone LifeSignDone;

        /// <summary>
        /// Gets a MD5 hash of the provided text.
        /// </summary>
        /// <param name="Data">Text to hash</param>
        /// <returns>Hash as hexadecimal string</returns>
        internal static string GetMD5(string Data)
        {
            string hashtext = "";
            using (MD5 md5Hash = MD5.Create())
            {
                // BitConverter yields uppercase pairs such as "9A-0F-…"; dropping the dashes
                // leaves 32 hex characters for the 16-byte digest.
                hashtext = BitConverter.ToString(md5Hash.ComputeHash(Encoding.UTF8.GetBytes(Data))).Replace("-", String.Empty);
            }
            return hashtext;
        }

        /// <summary>
        /// Collects the machine identifiers the fingerprint is based on.
        /// </summary>
        internal static void SetFingerPrint()
        {
            // WMI is queried only on the first call; later calls reuse the stored values, so
            // hardware changes during a run are not seen.
            if (Identifiers == null)
            {
                Identifiers = new List<MachineIdentifier>();
                // "-" marks an entry not yet filled; an entry WMI never supplies keeps "-" and
                // still contributes the hash of "-" to the fingerprint.
                Identifiers.Add(new MachineIdentifier { Value = "-", Class = "Win32_BIOS",            Property = "SerialNumber",  Rating = 10 });
                Identifiers.Add(new MachineIdentifier { Value = "-", Class = "Win32_DiskDrive",       Property = "SerialNumber",  Rating = 10 });
                Identifiers.Add(new MachineIdentifier { Value = "-", Class = "Win32_BaseBoard",       Property = "SerialNumber",  Rating = 10 });
                Identifiers.Add(new MachineIdentifier { Value = "-", Class = "Win32_Processor",       Property = "ProcessorId",   Rating = 10 });
                Identifiers.Add(new MachineIdentifier { Value = "-", Class = "Win32_OperatingSystem", Property = "SerialNumber",  Rating = 10 });
                Identifiers.Add(new MachineIdentifier { Value = "-", Class = "Win32_Processor",       Property = "Name",          Rating = 10 });

                // Win32_Processor is queried once but fills both the ProcessorId and Name entries,
                // because matching is by class and property name.
                GetProcessorIdentifiers("Win32_OperatingSystem");
                GetProcessorIdentifiers("Win32_BIOS");
                GetProcessorIdentifiers("Win32_DiskDrive");
                GetProcessorIdentifiers("Win32_BaseBoard");
                GetProcessorIdentifiers("Win32_Processor");
            }
        }

        /// <summary>
        /// Interleaves the 5-character hashes column by column: group c gets character c of each
        /// identifier in list order. Six identifiers give 5 groups of 6 characters joined by "-",
        /// 34 characters in all. Reordering or adding identifiers changes every fingerprint, so MID
        /// values inside existing licenses would stop matching.
        /// </summary>
        internal static string GetMachineFingerprint()
        {
            string result = "";
            SetFingerPrint();
            string[] arMD5 = new string[5];
            foreach(MachineIdentifier m in Identifiers)
            {
                for(int c=0; c<5; c++)
                {
                    // Each slot starts null and concatenation treats null as empty, so the first
                    // identifier simply starts each group.
                    arMD5[c] += m.Hash[c];
                }
            }
            foreach(string m in arMD5)
            {
                if (result != "")
                {
                    result += "-";
                }
                result += m;
            }
            return result;
        }

        /// <summary>
        /// Empty means no license. Send fills it from the server reply, and Helper.Load and
        /// Helper.Save restore and persist it through Config.xml.
        /// </summary>
        internal static string LicenseString = "";
        /// <summary>
        /// Fallback trial end. SendAsync replaces it, and IsValidLicense may overwrite it from the
        /// license's DemoEndDate field.
        /// </summary>
        internal static DateTime DemoEndDate = new DateTime(2000, 1, 1);
        /// <summary>
        /// Same folder Helper uses for Config.xml.
        /// </summary>
        private static string DataLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ARAS\\TIO Test Tool";
        private static List<MachineIdentifier> Identifiers = null;
        private static string baseAddress = "https://activation.licensing.example:44197/";
        private static string appName = "";

        /// <summary>
        /// Returns at once; completion is reported only through LifeSignDone. DemoEndDate is set
        /// before the thread starts, so IsValidLicense can use it before any reply arrives.
        /// </summary>
        internal static void SendAsync(string AppName, DateTime DefaultEndDate)
        {
            DemoEndDate = DefaultEndDate;
            AppLifeSign.appName = AppName;
            connectThread = new System.Threading.Thread(Send);
            connectThread.Start();
        }

        private static void Send()
        {
            // If nothing has called GetMachineFingerprint yet, the WMI queries run here on the
            // background thread.
            string MD5 = GetMachineFingerprint();
            if (!System.IO.Directory.Exists(DataLocation))
            {
                System.IO.Directory.CreateDirectory(DataLocation);
            }
            string filename = DataLocation + "\\start.log";
            LifeSign LifeSign = new LifeSign();
            LifeSign.AppName = appName;
            LifeSign.AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            LifeSign.MachineFingerprint = MD5;
            LifeSign.AppStartTimes = new List<DateTime>();
            // The current start goes first, followed by earlier starts the server has not yet
            // received.
            LifeSign.AppStartTimes.Add(DateTime.Now);

            if (System.IO.File.Exists(filename))
            {
                foreach (string line in System.IO.File.ReadLines(filename))
                {
                    // Log lines hold whole seconds counted from 1970-01-01 converted to local
                    // time, matching how they are written below. A non-numeric line makes
                    // int.Parse throw here, before the try block.
                    DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                    dt = dt.ToLocalTime();
                    LifeSign.AppStartTimes.Add(dt.AddSeconds(int.Parse(line)));
                }
            }

            HttpClient client = new HttpClient();
            client.BaseAddress = new Uri(baseAddress);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Add("User-Agent", "ARAS.Licensing");

            // Builds the array items as quoted strings in "yyyy-MM-dd HH:mm:ss" format, separated
            // by commas.
            string StartTimes = "";
            foreach (DateTime time in LifeSign.AppStartTimes)
            {
                if (StartTimes != "")
                {
                    StartTimes += ",";
                }
                StartTimes += $"\"{time.ToString("yyyy-MM-dd HH:mm:ss")}\"";
            }
            try
            {
                // The body is a JSON object with AppName, AppVersion, MachineFingerprint and an
                // AppStartTimes array; "}}" in the interpolated string produces a single closing
                // brace.
                StringContent content =
                    new StringContent("{" + Environment.NewLine +
                        $"\"AppName\": \"{LifeSign.AppName}\"," + Environment.NewLine +
                        $"\"AppVersion\": \"{LifeSign.AppVersion}\"," + Environment.NewLine +
                        $"\"MachineFingerprint\": \"{LifeSign.MachineFingerprint}\"," + Environment.NewLine +
                        $"\"AppStartTimes\": [" + Environment.NewLine +
                        $"{StartTimes}" + Environment.NewLine +
                        $"]" + Environment.NewLine +
                        $"}}" + Environment.NewLine
                        , Encoding.UTF8, "application/json");
                // .Result blocks this background thread until the server answers or the request
                // fails into the catch.
                using (HttpResponseMessage response = client.PostAsync("api/AppLifeSign", content).Result)
                {
                    if (response.IsSuccessStatusCode)
                    {
                        // The reply may arrive as a JSON string literal. After trimming, one quote
                        // is stripped from each end, so "\"abc\"" becomes abc.
                        LicenseString = response.Content.ReadAsStringAsync().Result;
                        LicenseString = LicenseString.Trim();
                        if (LicenseString.StartsWith("\""))
                        {
                            LicenseString = LicenseString.Substring(1);
                        }
                        if (LicenseString.EndsWith("\""))
                        {
                            LicenseString = LicenseString.Substring(0, LicenseString.Length -1);
                        }
                        // The start times have been delivered, so the log is removed and the next
                        // run reports only its own start.
                        System.IO.File.Delete(filename);

                        if (LifeSignDone != null)
                        {
                            LifeSignDone();
                        }
                        return;
                    }
                }
            }
            catch { }
            // Reached on a non-success status or any exception in the request. LicenseString stays
            // as it was, and every start time, including the current one, is kept for the next
            // attempt.
            List<string> Lines = new List<string>();
            foreach (DateTime time in LifeSign.AppStartTimes)
            {
                DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                DateTime dtlocal = dt.ToLocalTime();
                // Inverse of the read above: seconds since the local-time epoch, truncated to int,
                // so fractions of a second are lost when the log is read back.
                TimeSpan span = time.ToLocalTime() - dtlocal;
                Lines.Add(((int)(span.TotalSeconds)).ToString());
            }
            System.IO.File.WriteAllLines(filename, Lines);
            if (LifeSignDone != null)
            {
                LifeSignDone();
            }
        }

        /// <summary>
        /// Runs "Select * From" the class and fills each still-unfilled identifier of that class
        /// whose property name matches. With several instances, such as two disks, the first
        /// instance with a non-null value wins, because the entry no longer holds "-".
        /// </summary>
        private static void GetProcessorIdentifiers(string Class)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher($"Select * From {Class}");
            foreach (ManagementObject item in searcher.Get())
            {
                foreach (PropertyData Property in item.Properties)
                {
                    MachineIdentifier m = Identifiers.FirstOrDefault(i => i.Property == Property.Name && i.Class == Class && i.Value == "-");
                    if (m != null)
                    {
                        if (Property.Value != null)
                        {
                            m.Value = Property.Value.ToString();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Without a license string, the result is true only while DemoEndDate lies in the future.
        /// With one, the string is decrypted and Base64-decoded into "key[=]value" pieces split on
        /// "[sep]". MID must equal the current fingerprint, and the end date must not have passed.
        /// Any exception yields false.
        /// </summary>
        internal static bool IsValidLicense()
        {
            try
            {
                if(LicenseString == "")
                {
                    if(DemoEndDate > DateTime.Now)
                    {
                        return true;
                    }
                    return false;
                }
                byte[] data = Convert.FromBase64String(AppLifeSign.DecryptString(LicenseString, "LICENSE_PASSPHRASE_PLACEHOLDER"));
                string s2 = Encoding.UTF8.GetString(data);
                string sep = "[sep]";
                string sepVal = "[=]";
                string MID = "";
                foreach (string s in s2.Split(new string[] { sep }, StringSplitOptions.None))
                {
                    // Pieces with no "[=]" or with more than one are ignored.
                    if (s.Split(new string[] { sepVal }, StringSplitOptions.None).Count() == 2)
                    {
                        string Key = s.Split(new string[] { sepVal }, StringSplitOptions.None)[0];
                        string Value = s.Split(new string[] { sepVal }, StringSplitOptions.None)[1];
                        if (Key == "MID")
                        {
                            MID = Value;
                        }
                        else if (Key == "DemoEndDate" && Value != "NoDemo")
                        {
                            // TryParse writes straight into the shared field. On failure it stores
                            // DateTime.MinValue, so the date check below fails. The value also
                            // remains for later calls, including those made without a license.
                            // "NoDemo" leaves the existing date in place.
                            DateTime.TryParse(Value, out DemoEndDate);
                        }
                    }
                }
                // Any change in a fingerprinted property, or in identifier order, makes this
                // comparison fail.
                if (MID != GetMachineFingerprint())
                {
                    return false;
                }

                if(DemoEndDate < DateTime.Now)
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Derives a 16-byte AES key from the MD5 of the UTF-8 passphrase, then decrypts the Base64
        /// input in ECB mode with PKCS7 padding. Empty input returns empty. On any failure it beeps
        /// and returns the input unchanged, so callers receive the ciphertext rather than an
        /// exception.
        /// </summary>
        public static string DecryptString(string Message, string passphrase)
        {
            if(Message == "")
            {
                return "";
            }
            try
            {
                byte[] results;
                System.Text.UTF8Encoding UTF8 = new System.Text.UTF8Encoding();

                // Step 1. We hash the passphrase using MD5
                // We use the MD5 hash generator as the result is a 128 bit byte array
                // which is a valid key length for the AES decoder we use below

                MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();
                byte[] TDESKey = HashProvider.ComputeHash(UTF8.GetBytes(passphrase));

                // Step 2. Create a new RijndaelManaged object
                RijndaelManaged AES = new RijndaelManaged();


                // Step 3. Setup the decoder
                AES.Key = TDESKey;
                // ECB uses no IV, so none is set.
                AES.Mode = CipherMode.ECB;
                AES.Padding = PaddingMode.PKCS7;

                // Step 4. Convert the input string to a byte[]
                byte[] DataToDecrypt = Convert.FromBase64String(Message);

                // Step 5. Attempt to decrypt the string
                try
                {
                    ICryptoTransform Decryptor = AES.CreateDecryptor();
                    // TransformFinalBlock decrypts the whole buffer and removes the padding; a
                    // wrong key typically shows up here as a padding error.
                    results = Decryptor.TransformFinalBlock(DataToDecrypt, 0, DataToDecrypt.Length);
                }
                catch
                {
                    System.Console.Beep();
                    return Message;
                }
                finally
                {
                    // Clear the AES and Hashprovider services of any sensitive information
                    AES.Clear();
                    // Runs before either the return in the catch or the final return below.
                    HashProvider.Clear();
                }

                // Step 6. Return the decrypted string in UTF8 format
                return UTF8.GetString(results);
            }
            catch
            {
                // Catches errors raised before decryption, such as input that is not valid Base64.
                System.Console.Beep();
                return Message;
            }

        }
        /// <summary>
        /// Holds the thread from the most recent SendAsync; nothing shown reads it.
        /// </summary>
        private static System.Threading.Thread connectThread;
    }

    /// <summary>
    /// Class to store a rated text, like a motherboard serial number.
    /// </summary>
    class MachineIdentifier
    {
        public string Class { get; set; }
        public string Property { get; set; }
        public int Rating { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Recomputed on each read: the first five hex characters of the MD5 of Value.
        /// </summary>
        public string Hash
        {
            get
            {
                return AppLifeSign.GetMD5(this.Value).Substring(0, 5);
            }
        }
    }

    /// <summary>
    /// Class to store a LifeSign
    /// </summary>
    public class LifeSign
    {
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        public string MachineFingerprint { get; set; }
        /// <summary>
        /// Holds the current start first, then the logged ones; Send reads it only to build the
        /// request body and to rewrite the log.
        /// </summary>
        public List<DateTime> AppStartTimes { get; set; }
    }
}
