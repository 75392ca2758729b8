using System.IO.Compression;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Web.Script.Serialization;

namespace ObnoRen
{
    internal enum UpdateAction { Check, Apply, Rollback, Install }
    internal enum UpdateModule { Fcomm, WebBrowser }

    internal static class ExitCodes
    {
        /// <summary>
        /// 87 is the Win32 code for an invalid parameter.
        /// </summary>
        public const int Ok = 0, Error = 1, NothingToDo = 2, Locked = 4, FullInstallRequired = 5, InvalidRequest = 87;
    }
}
