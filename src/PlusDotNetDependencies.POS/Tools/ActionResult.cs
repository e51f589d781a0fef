/*
 * Result object returned across COM: the static factories build instances whose IsSuccess flag
 * tells callers whether Result or Message holds the outcome.
 */
using System.Runtime.InteropServices;

namespace PlusDotNetDependencies.Tools
{
    [Guid("CE3D43F9-8238-4689-B027-E8ACD0B25FC2")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class ActionResult : IActionResultBase
    {
        /// <summary>
        /// Only IsSuccess is set; Message and Result stay null.
        /// </summary>
        public static ActionResult SuccessResult()
        {
            return new ActionResult { IsSuccess = true };
        }

        public static ActionResult SuccessResult(string result)
        {
            return new ActionResult { IsSuccess = true, Result = result };
        }

        /// <summary>
        /// Result stays null on failure, and the message carries the reason.
        /// </summary>
        public static ActionResult UnSuccessResult(string message)
        {
            return new ActionResult { IsSuccess = false, Message = message };
        }

        [DispId(20)]
        public bool IsSuccess { get; set; }
        
        [DispId(21)]
        public string Message { get; set; }
        
        [DispId(22)]
        public string Result { get; set; }
    }
}
