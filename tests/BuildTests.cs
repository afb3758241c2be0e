using System;
using Xunit;

namespace Security.Tests
{
    public class BuildTests
    {
        [Fact]
        public void LibraryLoads()
        {
            Assert.Equal("DALTALIX", typeof(DALTALIX.Log.LogSeverity).Assembly.GetName().Name);
        }
    }
}
