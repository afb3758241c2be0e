using System;
using System.Collections.Generic;
using DALTALIX.Auth;
using Xunit;
using ZENworksCleanupTool;

namespace Security.Tests.Cleanup
{
    /// <summary>
    /// Support keys for the cleanup tool, made with the library's KeyHelper as a support desk
    /// makes them: for this machine, valid for a day, the client checked in upper case.
    /// </summary>
    internal static class SupportKeys
    {
        public static string Make(string password, string client)
        {
            Assert.True(CleanupTool.LoadSecurity());
            var support = new SupportPassword(new KeyHelper());
            int flags = (int)(SupportPassword.Features.Cleanup_Tools | SupportPassword.Features.UpperCase | SupportPassword.Features.MachineSpecific);
            int hours = support.OffsetHours(DateTime.UtcNow.AddDays(1));
            string hash = support.GenerateHash(password, client, null, hours, flags, new List<string> { "", Environment.MachineName, "" });
            return support.BuildKey(hash, null, hours, flags);
        }
    }
}
