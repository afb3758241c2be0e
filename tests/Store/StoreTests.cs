using System.IO;
using System.Xml;
using System.Linq;
using Microsoft.Win32;
using DALTALIX;
using DALTALIX.Store;
using DALTALIX.Engine.Management;
using Xunit;

namespace Security.Tests.Stores
{
    [Collection("Management")]
    public class StoreTests
    {
        [Fact]
        public void DocumentWrittenThroughOneServiceStoreReadsBackInAnother()
        {
            StoreEnv.Start();
            using (var writer = new ServiceStore("store test: write", false, false))
            {
                Assert.Equal(0, writer.WriteEncryptedFile("StoreTest.xml", "<Settings><PasswordList /></Settings>"));
            }
            using (var reader = new ServiceStore("store test: read", false, false))
            {
                string text;
                Assert.Equal(0, reader.ReadEncryptedFile("StoreTest.xml", out text));
                Assert.Equal("<Settings><PasswordList /></Settings>", text);
            }
        }

        [Fact]
        public void MissingDocumentIsFileNotFound()
        {
            StoreEnv.Start();
            using (var store = new ServiceStore("store test: missing", true, false))
            {
                string text;
                Assert.Equal(winerror.ERROR_FILE_NOT_FOUND, store.ReadEncryptedFile("NoSuchDocument.xml", out text));
                Assert.Equal(DALTALIXStatus.NoObjectFound, store.EncryptedFileExists("NoSuchDocument.xml"));
            }
        }

        [Fact]
        public void ChangedDocumentFailsItsSignature()
        {
            StoreEnv.Start();
            using (var store = new ServiceStore("store test: changed", true, false))
            {
                Assert.Equal(0, store.WriteEncryptedFile("Changed.xml", "<Changed />"));
                string path = store.GetFilePath("Changed.xml", true);
                byte[] content = File.ReadAllBytes(path);
                content[content.Length - 1] ^= 0x5a;
                File.WriteAllBytes(path, content);

                string text;
                Assert.Equal(winerror.ERROR_INVALID_DATA, store.ReadEncryptedFile("Changed.xml", out text));
            }
        }

        [Fact]
        public void ConfigValueComesFromRegistryThenPolicyThenBaseThenDefault()
        {
            StoreEnv.Start();
            using (var store = new ServiceStore("store test: config", false, false))
            {
                Assert.Equal(0, store.WriteEncryptedFile(ConfigStore.CONFIG_STORE_DOC, "<ConfigList><ConfigOwner Owner=\"Support\">"
                    + "<ConfigItem Tag=\"OrderPolicy\"><Item Value=\"policy\" /></ConfigItem>"
                    + "<ConfigItem Tag=\"OrderRegistry\"><Item Value=\"policy\" /></ConfigItem></ConfigOwner></ConfigList>"));
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Novell-DALTALIX\Support"))
            {
                key.SetValue("OrderRegistry", "registry");
            }

            // as the command start reads it
            ConfigStore config = ConfigStore.Instance;
            using (var store = new ServiceStore("Command Load", false, false))
            {
                Assert.Equal(0, config.Read(store, "Command", null, false, (int)PerfPriority.High));
            }
            Assert.Equal("registry", config.Item(ConfigStore.SUPPORT_OWNER, "OrderRegistry", "default"));
            Assert.Equal("policy", config.Item(ConfigStore.SUPPORT_OWNER, "OrderPolicy", "default"));
            Assert.Equal("base", config.Item(ConfigStore.SUPPORT_OWNER, "OrderBase", "base"));
            Assert.Equal("base", config.Item(ConfigStore.SUPPORT_OWNER, "OrderBase", "default"));
        }

        [Fact]
        public void FdeStageListOfAPolicyWithLocationsLoads()
        {
            StoreEnv.Start();
            using (var store = new ServiceStore("store test: fde", false, false))
            {
                Assert.Equal(0, store.WriteEncryptedFile(FDESettings.SETTINGS_DOC, "<FDESettings><PolicyStageList1>"
                    + "<Policy SessionTag=\"Policy\" Type=\"FDE\" Name=\"Encryption\" ID=\"E1\" Version=\"2\">"
                    + "<PolicyLocationList><LocationID ID=\"L1\" /></PolicyLocationList></Policy>"
                    + "<Item Stage=\"Encrypt\" Step=\"Start\" /></PolicyStageList1></FDESettings>"));
            }

            Assert.Equal(0, FDESettings.Instance.ReadDoc(FDESettings.SETTINGS_DOC));
            XmlDocument doc;
            XmlNode root;
            XmlHelper.CreateDocument("FDESettings", out doc, out root);
            FDESettings.Instance.AddXml(root, true);
            XmlElement list = (XmlElement)doc.GetElementsByTagName("PolicyStageList1")[0];
            Assert.Equal("L1", ((XmlElement)list.GetElementsByTagName("LocationID")[0]).GetAttribute("ID"));
            Assert.Equal("Encrypt", ((XmlElement)list.GetElementsByTagName("Item")[0]).GetAttribute("Stage"));
        }

        [Fact]
        public void PolicyRegistryListReachesTheRegistryAndTheConfig()
        {
            StoreEnv.Start();
            ConfigStore config = ConfigStore.Instance;
            config.Update(null, "<ConfigList><ConfigOwner Owner=\"Support\">"
                + "<ConfigItem Tag=\"PolicyRegList\" Op=\"delete\" RegOp=\"winner\"><Item Value=\"a\" /><Item Value=\"b\" /></ConfigItem>"
                + "</ConfigOwner></ConfigList>");

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Novell-DALTALIX\Support"))
            {
                Assert.Equal(new[] { "a", "b" }, key.GetValue("PolicyRegList"));
            }
            Assert.Equal(new[] { "a", "b" }, config.ItemArray(ConfigStore.SUPPORT_OWNER, "PolicyRegList", null));
        }

        [Fact]
        public void EveryDecryptDriveOfTheEncryptionSettingsLoads()
        {
            StoreEnv.Start();
            FDESettings.Instance.ReadXml("<FDESettings><FDEPolicyDecryptDriveList>"
                + "<FDEPolicyDecryptDrive Tag=\"C:\" Value=\"1\" /><FDEPolicyDecryptDrive Tag=\"D:\" Value=\"2\" />"
                + "</FDEPolicyDecryptDriveList></FDESettings>");

            Assert.Equal(new[] { "C:=1", "D:=2" },
                FDESettings.Instance.GetFDEPolicyDecryptDriveList.Select(d => d.Tag + "=" + d.Value).ToArray());
        }

        [Fact]
        public void FdeErrorCodesAreNamedAsThemselves()
        {
            Assert.StartsWith("0xfffffc11, NBX_ERR_START_SERVICE", DALTALIX.FDE.Error.ErrorMsg(DALTALIX.FDE.Error.NBX_ERR_START_SERVICE));
            Assert.StartsWith("0xffffff16, BERR_LOAD_FINGSCAN", DALTALIX.FDE.Error.ErrorMsg(DALTALIX.FDE.Error.BERR_LOAD_FINGSCAN));
        }
    }
}
