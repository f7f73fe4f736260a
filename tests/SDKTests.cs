/*
 * Tests SDK's integrity check, local version lookup and hash list against the SDK folder under
 * StandIn.Stubs. Tests that change files first copy that folder to a new temp folder, so the
 * shared stub folder keeps its content for the other tests. The version test points the
 * GHISDKFolder registry value at such a copy, then sets it back to the stub folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using FEZPanel;
using Xunit;

namespace FEZPanel.Tests
{
    public class SDKTests
    {
        public static readonly string StubSDK = Path.Combine(StandIn.Stubs, "SDK");

        [Fact]
        public void IntegrityPassesOnTheStandInSDK()
        {
            SDKFile[] corrupt;
            Assert.True(SDK.CheckSDKIntegrity(StubSDK, out corrupt));
            Assert.Empty(corrupt);
        }

        /// <summary>
        /// Copies every file under StubSDK, recursively, into a new temp folder with a GUID in its
        /// name and returns that folder's path.
        /// </summary>
        private static string CopyOfStubSDK()
        {
            string copy = Path.Combine(Path.GetTempPath(), "sdk-" + Guid.NewGuid());
            foreach (string file in Directory.GetFiles(StubSDK, "*", SearchOption.AllDirectories))
            {
                // Keeps the path relative to StubSDK, leading separator included: StubSDK +
                // "/EMX/Firmware/CLR.sig" becomes copy + "/EMX/Firmware/CLR.sig".
                string target = copy + file.Substring(StubSDK.Length);
                // File.Copy does not create missing directories, so each target directory is made
                // first.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return copy;
        }

        [Fact]
        public void IntegrityListsChangedAndMissingFiles()
        {
            string copy = CopyOfStubSDK();
            File.AppendAllText(copy + "/EMX/Firmware/CLR.sig", "changed");
            File.Delete(copy + "/EMX/Firmware/Config.HEX");

            SDKFile[] corrupt;
            Assert.False(SDK.CheckSDKIntegrity(copy, out corrupt));
            // The changed file is listed before the missing one, and each is named by a backslash
            // path relative to the SDK root.
            Assert.Equal(new[] { @"\EMX\Firmware\CLR.sig", @"\EMX\Firmware\Config.HEX" }, corrupt.Select(f => f.File));
            Assert.NotEqual("", corrupt[0].Signature);
            // The changed file keeps a non-empty Signature, while the deleted file is expected to
            // have an empty one.
            Assert.Equal("", corrupt[1].Signature);
            Directory.Delete(copy, true);
        }

        [Fact]
        public void LocalVersionAndHashListComeFromTheSavedFolder()
        {
            // SDK keeps the first folder it reads for the whole run; no other test reads it.
            string copy = CopyOfStubSDK();
            // Set before any SDK read, because SDK keeps the first folder it reads.
            Application.UserAppDataRegistry.SetValue("GHISDKFolder", copy);

            Version version;
            Assert.True(SDK.TryGetLocalSDKVersion(out version));
            Assert.Equal(new Version(4, 1, 8), version);

            // The hash list built from the copied folder must equal the "hashes" string resource
            // in the program's assembly.
            string hashes = new ResourceManager("FEZPanel.Properties.Resources", typeof(SDK).Assembly).GetString("hashes");
            Assert.Equal(hashes, SDK.BuildSDKHashList());

            // Once Release Notes.rtf in the saved folder holds text with no version in it, the
            // lookup is expected to fail.
            File.WriteAllText(copy + "/Release Notes.rtf", "{\\rtf1 Release notes\\par\n}\n");
            Assert.False(SDK.TryGetLocalSDKVersion(out version));
            // Points the registry value back at the stub folder so that later runs do not read the
            // deleted copy.
            Application.UserAppDataRegistry.SetValue("GHISDKFolder", StubSDK);
            Directory.Delete(copy, true);
        }
    }
}
