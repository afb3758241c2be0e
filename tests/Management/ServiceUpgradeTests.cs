using System;
using System.Linq;
using DALTALIX;
using DALTALIX.Collections.Generic;
using DALTALIX.Engine.Management;
using DALTALIX.Store;
using Xunit;

namespace Security.Tests.Management
{
    [Collection("Management")]
    public class ServiceUpgradeTests
    {
        [Fact]
        public void TaggedDataIsSplitIntoServiceAndInterfaceFilesByOwner()
        {
            ManagementEnv.StartLibrary();
            var legacy = new NoThrowDictionary<string, TaggedDataStore.TaggedDataItem>();
            legacy.Add(TaggedDataStore.GenKey("ZESM", "a"), new TaggedDataStore.TaggedDataItem(TaggedDataSource.DALTALIXService, "ZESM", "a", "1", DateTime.Now));
            legacy.Add(TaggedDataStore.GenKey("Tray", "b"), new TaggedDataStore.TaggedDataItem(TaggedDataSource.DALTALIXService, "Tray", "b", "2", DateTime.Now));
            using (var store = new ServiceStore("upgrade test", true, false))
            {
                Assert.Equal(0, TaggedDataStore.Instance.Write(store, "TaggedDataStore", legacy, 1));
            }

            Assert.True(new ServiceUpgrade().UpgradeStore());

            using (var store = new ServiceStore("upgrade test", false, false))
            {
                long count;
                NoThrowDictionary<string, TaggedDataStore.TaggedDataItem> service, ui;
                Assert.Equal(0, TaggedDataStore.Instance.LoadFile(store, "Service_TaggedDataStore", TaggedDataSource.DALTALIXService, out count, out service));
                Assert.Equal(0, TaggedDataStore.Instance.LoadFile(store, "Interface_TaggedDataStore", TaggedDataSource.UI, out count, out ui));
                string[] serviceItems = service.Values.Select(i => i.Owner + "/" + i.Tag).ToArray();
                string[] uiItems = ui.Values.Select(i => i.Owner + "/" + i.Tag).ToArray();
                Assert.Contains("ZESM/a", serviceItems);
                Assert.DoesNotContain("Tray/b", serviceItems);
                Assert.Contains("Tray/b", uiItems);
                Assert.DoesNotContain("ZESM/a", uiItems);
                Assert.NotEqual(0, store.EncryptedFileExists("TaggedDataStore.xml"));
            }
        }
    }
}
