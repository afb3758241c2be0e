using System;
using System.Collections.Generic;
using DALTALIX;
using DALTALIX.Auth;
using DALTALIX.Store;
using Xunit;

namespace Security.Tests.Stores
{
    [Collection("Management")]
    public class PasswordTests
    {
        private const string GENERATED_KEY_TAG = "F831CAA6-4291-4AC8-A092-F4A37BC8A599";

        /// <summary>
        /// A support key as the key generator makes it: the hash of password, client and hours,
        /// then the key text.
        /// </summary>
        private static string SupportKey(SupportPassword pwd, string password, string client, DateTime expires)
        {
            int hours = pwd.OffsetHours(expires);
            int flags = (int)SupportPassword.Features.MachineSpecific;
            var extras = new List<string> { string.Empty, string.Empty, string.Empty };
            string hash = pwd.GenerateHash(password, client, new List<string>(), hours, flags, extras);
            return pwd.BuildKey(hash, new List<string>(), hours, flags);
        }

        [Fact]
        public void SupportKeyValidatesOnlyWithItsPasswordAndClient()
        {
            StoreEnv.Start();
            var pwd = new SupportPassword(new KeyHelper());
            string key = SupportKey(pwd, "Secret1", "CLIENT7", DateTime.Now.AddDays(2));
            bool expired;

            Assert.True(pwd.ValidateKey(3, key, "Secret1", "CLIENT7", null, "host", "user", out expired));
            Assert.False(pwd.ValidateKey(3, key, "Secret2", "CLIENT7", null, "host", "user", out expired));
            Assert.False(pwd.ValidateKey(3, key, "Secret1", "CLIENT8", null, "host", "user", out expired));
            Assert.False(expired);
        }

        [Fact]
        public void ExpiredSupportKeyIsRefused()
        {
            StoreEnv.Start();
            var pwd = new SupportPassword(new KeyHelper());
            string key = SupportKey(pwd, "Secret1", "CLIENT7", DateTime.Now.AddDays(-2));
            bool expired;

            Assert.False(pwd.ValidateKey(3, key, "Secret1", "CLIENT7", null, "host", "user", out expired));
            Assert.True(expired);
        }

        [Fact]
        public void SingleUseOverridePasswordIsAcceptedOnceAndCounted()
        {
            StoreEnv.Start();
            GlobalSettings settings = Service.Settings;
            settings.AddPassword("OverrideTest", "PolicyPwd");
            var helper = new KeyHelper();
            var op = new OverridePassword(helper);
            string key = helper.Generate110OverridePassword(settings.ZENName, Machine.Name, "PolicyPwd",
                (int)OverridePassword.Features.FullOverride, op.OffsetMinutes(DateTime.Now.AddHours(1)), 0, 1);
            var filter = new List<string> { "OverrideTest", GENERATED_KEY_TAG };
            bool found;
            string tag;
            DateTime expires;

            settings.InPwdList(false, 0, key, filter, out found, out tag, out expires);
            Assert.True(found);
            Assert.Equal(GENERATED_KEY_TAG, tag);
            Assert.Equal(1, settings.OverrideKeyUseCount(OverridePasswordType.version110, key));

            settings.InPwdList(false, 0, key, filter, out found, out tag, out expires);
            Assert.False(found);
        }

        [Fact]
        public void UninstallPasswordListAcceptsOnlyAListedPassword()
        {
            StoreEnv.Start();
            using (var store = new ServiceStore("store test: settings", false, false))
            {
                Assert.Equal(0, store.WriteEncryptedFile(GlobalSettings.SETTINGS_DOC,
                    "<Settings><Version Value=\"5\" /><PolicyUninstallPwdList><Password Tag=\"UninstallTest\">Uninstall1</Password></PolicyUninstallPwdList></Settings>"));
            }
            GlobalSettings settings = Service.Settings;
            settings.DocInit = false;
            Assert.Equal(0, settings.Read());
            var filter = new List<string> { "UninstallTest" };
            bool found;
            string tag;

            settings.InUninstallPwdList("Uninstall1", filter, out found, out tag);
            Assert.True(found);
            Assert.Equal("UninstallTest", tag);

            settings.InUninstallPwdList("Uninstall2", filter, out found, out tag);
            Assert.False(found);
            Assert.Equal(string.Empty, tag);
        }
    }
}
