/*
 * COM-visible contract for ActionResult, whose factories set IsSuccess together with Message or
 * Result.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.Tools
{
    [Guid("CF4654B6-5128-458E-B6EA-550F915D7B13")]
    [ComVisible(true)]
    public interface IActionResultBase
    {
        bool IsSuccess { get; set; }
        string Message { get; set; }
        string Result { get; set; }

    }
}
