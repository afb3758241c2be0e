using System;
using System.IO;
using System.Linq;
using DALTALIX;
using DALTALIX.Diagnostics;
using DALTALIX.Event;
using DALTALIX.Store;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Security.Tests.Management
{
    [Collection("Management")]
    public class DiagnosticsPackageTests
    {
        /// <summary>
        /// The embedded Public_Key resource is not hex encoded X.509 data (it begins "MSDN"), so the
        /// public key encryption stops at Hex8ToBinary with ERR_BAD_HEX: the store copies are not
        /// written and SendToDestination returns that code, moving nothing. Collecting and zipping work.
        /// </summary>
        [Fact]
        public void StoreAndRegistryCollectorsAreZippedButTheEmbeddedKeyStopsEncryption()
        {
            ManagementEnv.StartLibrary();
            using (var store = new ServiceStore("diagnostics test", true, false))
            {
                Assert.Equal(0, store.WriteEncryptedFile("Settings.xml", "<Settings/>"));
            }
            DiagSettings settings = new DiagSettings();
            settings.ReadRegistry(null);
            string tag = "Diag" + Guid.NewGuid().ToString("N");
            Helper.MakeDirectory(DiagPackage.WorkDir);
            XmlEvent request = ClientStatusHelper.CreateDiagnosticsEvent(tag, tag);
            DiagPackage package = new DiagPackage(settings, tag, tag);

            new DiagSecureStore(null, null, request).work(null, null, null);
            new DiagRegEdit(settings, null, null, request).work(null, null, null);
            package.Package();
            string zip = Service.Directories.GetTempFilePath(tag + ".zip");
            string[] entries;
            using (ZipFile zf = new ZipFile(zip))
            {
                entries = zf.Cast<ZipEntry>().Select(e => e.Name).ToArray();
            }
            string dest = Path.Combine(ManagementEnv.Root, tag);
            Directory.CreateDirectory(dest);
            string stored;
            int hr = package.SendToDestination(dest, out stored);
            package.Cleanup();

            Assert.Contains(entries, e => e.EndsWith("RegDumpIdx.xml"));
            Assert.DoesNotContain(entries, e => e.EndsWith(".enc"));
            Assert.Equal(unchecked((int)0xA00E0005), hr);
            Assert.Equal(string.Empty, stored);
            Assert.Empty(Directory.GetFiles(dest));
            Assert.False(File.Exists(zip));
        }

        /// <summary>
        /// A second run of the filter count (a second diagnostics request to the same service)
        /// writes only its own lines, not those of the run before.
        /// </summary>
        [Fact]
        public void FilterCountOfASecondRunHoldsOnlyItsOwnLines()
        {
            ManagementEnv.StartLibrary();
            Helper.MakeDirectory(DiagPackage.WorkDir);
            string tag = "Diag" + Guid.NewGuid().ToString("N");
            XmlEvent request = ClientStatusHelper.CreateDiagnosticsEvent(tag, tag);

            new DiagNetFilterCnt(null, null, null, request).work(null, null, null);
            new DiagNetFilterCnt(null, null, null, request).work(null, null, null);

            string text = File.ReadAllText(Service.Directories.GetDiagFilePath("Network Filter Count.xml"));
            Assert.Single(text.Split(new[] { "checking network filter drive list" }, StringSplitOptions.None).Skip(1));
        }
    }
}
