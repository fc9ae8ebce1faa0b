using System;
using System.Reflection;

namespace OBDAVIO.Myridas.V12.Extensions.M00
{
    public class General
    {
        /// <summary>
        /// Reports the version of the process's entry assembly. GetEntryAssembly returns null when
        /// the code is called from unmanaged code, such as GP; this library's version is given then.
        /// </summary>
        public string GP_GetVersionNo()
        {
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
        }
    }
}
