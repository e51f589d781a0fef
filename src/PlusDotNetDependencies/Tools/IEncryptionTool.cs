/*
 * COM-visible string encryption contract; each call takes the text and a key supplied by the
 * caller.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.Tools
{
    [ComVisible(true)]
    [GuidAttribute("D5E3E7D1-95D4-422D-947A-6C0C78EBAFC3")]
    public interface IEncryptionTool
    {
        string DecryptString(string encryptedText, string key);

        string EncryptString(string plainText, string key);
    }
}
