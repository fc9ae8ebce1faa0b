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
            Assembly _thisAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            AssemblyName _thisAssemblyName = _thisAssembly.GetName();
            Version _thisVersion = _thisAssemblyName.Version;

            return _thisVersion.ToString();
        }
    }
}
