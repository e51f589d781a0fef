using System;
using PlusDotNetDependencies.Tools;
using Xunit;

namespace PlusDotNetDependencies.Tests
{
    public class EncryptionToolTests
    {
        [Fact]
        public void EncryptThenDecryptWithAnEightCharacterKeyGivesTheTextBack()
        {
            var tool = new EncryptionTool();

            var encrypted = tool.EncryptString("سلام Plus 1403", "K3y!2345");

            Assert.NotEqual("سلام Plus 1403", encrypted);
            Assert.Equal("سلام Plus 1403", tool.DecryptString(encrypted, "K3y!2345"));
            Assert.NotEqual("سلام Plus 1403", SafeDecrypt(tool, encrypted, "OtherKey"));
        }

        [Fact]
        public void EmptyTextIsRefused()
        {
            Assert.Throws<ArgumentNullException>(() => new EncryptionTool().EncryptString(string.Empty, "K3y!2345"));
        }

        private static string SafeDecrypt(EncryptionTool tool, string encrypted, string key)
        {
            try
            {
                return tool.DecryptString(encrypted, key);
            }
            catch (Exception ex)
            {
                return ex.GetType().Name;
            }
        }
    }
}
