using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace FEZPanel
{
    /// <summary>
    /// An SDK file with its signature: the signature file's path for a deployment, or the hash
    /// actually computed when CheckSDKIntegrity lists a corrupt file.
    /// </summary>
    public class SDKFile
    {
        public string File { get; private set; }
        public string Signature { get; private set; }

        public SDKFile(string file, string signature)
        {
            File = file;
            Signature = signature;
        }
    }

    /// <summary>
    /// Methods for working with and maintaining the .NET Micro Framework Software 
    /// Development Kit.
    /// <para>The "SDK.BuildSDKHashList()" method can construct a hash list of the SDK
    /// firmware files for comparison in CheckSDKIntegrity.
    /// </para>
    /// </summary>
    public class SDK
    {
        static string SDKFolder = "";
        static string TinyAPI = @"http://www.tinyclr.com/api.php";

        public const string ReleaseSDKVersion = "?query=release-sdk-version";
        public const string BetaSDKVersion = "?query=beta-sdk-version";

        /// <summary>
        /// Retrieves the specified .NET Micro Framework SDK Version from the Internet.
        /// </summary>
        /// <param name="sdk">SDK version to retrieve. Options include ReleaseSDKVersion
        /// or BetaSDKVersion.</param>
        public static Version GetOnlineSDKVersion(string sdk = ReleaseSDKVersion)
        {
            // Fallback used when the download fails or its reply is not a version.
            string version = "1.0.11";
            System.Net.WebClient wc = new System.Net.WebClient();
            try
            {
                version = wc.DownloadString(TinyAPI + sdk);
            }
            catch
            {
               // Silent catch. 
            }
            finally {
                // The client is disposed whether or not the download succeeded.
                wc.Dispose();
            }
            // The reply must hold at least three dot-separated integers, or the fallback is
            // returned; a fourth part is ignored.
            string[] vStrings = version.Split('.');

            try
            {
                return new Version(int.Parse(vStrings[0]), int.Parse(vStrings[1]), int.Parse(vStrings[2]));
            }
            catch
            {
                return new Version(1, 0, 11);
            }
        }

        public static bool TryGetLocalSDKVersion(out Version version)
        {
            version = GetLocalSDKVersion();

            // A Build of -1 marks a version that was never found: GetLocalSDKVersion then returns
            // the parameterless Version, whose Build is -1.
            return (version.Build != -1);
        }

        public static Version GetLocalSDKVersion()
        {
            // Stays in place when no line of the release notes mentions "SDK Version"; the
            // parameterless Version is then returned, whose -1 build TryGetLocalSDKVersion treats
            // as failure.
            string version = "0.0.-1";

            // The folder is looked up once and cached in SDKFolder for later calls.
            if (string.IsNullOrEmpty(SDKFolder))
                if (!TryGetSDKFolder(out SDKFolder))
                    return new Version();
            
            StreamReader sr = new StreamReader(new FileStream(SDKFolder + "\\Release Notes.rtf", FileMode.Open, FileAccess.Read));
            try
            {
                string line = sr.ReadLine();
                int vStart, vEnd;

                while (line != null)
                {
                    if (line.Contains("SDK Version"))
                    {
                        // The version is taken from after the last space up to the last backslash, so
                        // a line ending "SDK Version 4.1.5\par" yields "4.1.5".
                        vStart = line.LastIndexOf(" ")+1;
                        vEnd = line.LastIndexOf("\\");
                        version = line.Substring(vStart, vEnd - vStart);

                        break;
                    }

                    line = sr.ReadLine();
                }
            }
            finally
            {
                sr.Close(); sr.Dispose();
            }

            if (version == "0.0.-1")
                return new Version();

            string[] vStrings = version.Split('.');

            return new Version(int.Parse(vStrings[0]), int.Parse(vStrings[1]), int.Parse(vStrings[2]));
        }

        public static bool TryGetSDKFolder(out string folder)
        {
            folder = GetSDKFolder();

            return !string.IsNullOrEmpty(folder);
        }
        public static string GetSDKFolder()
        {
            // The saved folder is kept only while its release notes file still exists; otherwise
            // the user is asked again.
            string path = System.Windows.Forms.Application.UserAppDataRegistry.GetValue("GHISDKFolder", "").ToString();

            if (string.IsNullOrEmpty(path) || !File.Exists(path + "\\Release Notes.rtf"))
            {
                System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
                fbd.Description = "Select GHI SDK folder (eg. \"GHI NETMF v4.1 SDK\")";
                // A chosen folder is stored only if every listed firmware file matches its
                // fingerprint; cancelling or a failed check returns an empty string.
                if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK && CheckSDKIntegrity(fbd.SelectedPath))
                {
                    System.Windows.Forms.Application.UserAppDataRegistry.SetValue("GHISDKFolder", fbd.SelectedPath, Microsoft.Win32.RegistryValueKind.String);
                    path = fbd.SelectedPath;
                }
                else
                    path = "";

                fbd.Dispose();
            }

            return path;
        }

        public static bool CheckSDKIntegrity(string sdk)
        {
            SDKFile[] corrupt;

            return CheckSDKIntegrity(sdk, out corrupt);
        }

        /// <summary>
        /// Verifies SDK filenames and hashes against the stored hash list.
        /// </summary>
        /// <param name="sdk">The SDK folder you want to check.</param>
        public static bool CheckSDKIntegrity(string sdk, out SDKFile[] corrupt)
        {
            List<SDKFile> corruptFiles = new List<SDKFile>();
            System.Security.Cryptography.MD5 hasher = new System.Security.Cryptography.MD5CryptoServiceProvider();
            string[] line = new string[2];
            string fn = "";
            string hashcode = "";

            // Each non-empty line of the resource has the form "relative path|hash", the same
            // layout BuildSDKHashList writes.
            string[] hashes = Properties.Resources.hashes.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach(string h in hashes)
            {
                line = h.Split('|');
                // Paths in the list begin with a backslash, so they are appended to the folder
                // without adding a separator.
                fn = sdk + line[0];
                // A missing file is reported with an empty hash.
                hashcode = File.Exists(fn) ? BitConverter.ToString(hasher.ComputeHash(File.ReadAllBytes(fn))) : "";
                if (!File.Exists(fn) || hashcode != line[1])
                {
                    // The entry keeps the listed path and the hash actually computed, not the
                    // expected one.
                    corruptFiles.Add(new SDKFile(line[0], hashcode));
                }
            }
            hasher.Dispose();
            corrupt = corruptFiles.ToArray();
            // True only when every listed file exists and matches; an empty list also returns
            // true.
            return (corrupt.Length == 0);
        }

        public static string BuildSDKHashList()
        {
            // Reads the saved folder directly, with no existence check, so any missing file
            // throws.
            string folder = System.Windows.Forms.Application.UserAppDataRegistry.GetValue("GHISDKFolder", "").ToString();
            string fn = "";
            System.Security.Cryptography.MD5 hasher = new System.Security.Cryptography.MD5CryptoServiceProvider();
            StringBuilder builder = new StringBuilder();

            fn = @"\USBizi\Firmware\USBizi_CLR.GHI";
            // BitConverter gives upper-case hex pairs joined by dashes, the same form
            // CheckSDKIntegrity compares against.
            builder.AppendLine(fn + "|" + BitConverter.ToString(hasher.ComputeHash(File.ReadAllBytes(folder + fn))));
            
            fn = @"\EMX\Firmware\TinyBooter\TinyBooter.GHI";
            builder.AppendLine(fn + "|" + BitConverter.ToString(hasher.ComputeHash(File.ReadAllBytes(folder + fn))));
            
            fn = @"\EMX\Firmware\CLR.HEX";
            builder.AppendLine(fn + "|" + BitConverter.ToString(hasher.ComputeHash(File.ReadAllBytes(folder + fn))));
            
            fn = @"\EMX\Firmware\CLR.sig";
            builder.AppendLine(fn + "|" + BitConverter.ToString(hasher.ComputeHash(File.ReadAllBytes(folder + fn))));

            fn = @"\EMX\Firmware\CLR2.HEX";
            builder.AppendLine(fn + "|" + BitConverter.ToString(hasher.ComputeHash(File.ReadAllBytes(folder + fn))));

            fn = @"\EMX\Firmware\CLR2.sig";
            builder.AppendLine(fn + "|" + BitConverter.ToString(hasher.ComputeHash(File.ReadAllBytes(folder + fn))));

            fn = @"\EMX\Firmware\Config.HEX";
            builder.AppendLine(fn + "|" + BitConverter.ToString(hasher.ComputeHash(File.ReadAllBytes(folder + fn))));

            fn = @"\EMX\Firmware\Config.sig";
            builder.AppendLine(fn + "|" + BitConverter.ToString(hasher.ComputeHash(File.ReadAllBytes(folder + fn))));
            
            hasher.Dispose();
            
            
            return builder.ToString();
        }
    }
}
