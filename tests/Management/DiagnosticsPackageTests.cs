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
        [Fact]
        public void StoreAndRegistryCollectorsAreZippedEncryptedAndMoved()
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
            Assert.Contains(entries, e => e.EndsWith("Settings.xml.enc"));
            Assert.Equal(0, hr);
            Assert.Equal(Path.Combine(dest, tag + ".zip.enc"), stored);
            Assert.True(File.Exists(stored));
            Assert.NotEqual(File.ReadAllBytes(stored).Take(2), new byte[] { (byte)'P', (byte)'K' });
            Assert.False(File.Exists(zip));
        }
    }
}
