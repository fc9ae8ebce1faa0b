using System;
using System.Reflection;

namespace OBDAVIO.Myridas.V12.Extensions.M00
{
    public class General
    {
        /// <summary>
        /// Reports the version of the process's entry assembly, not of this library.
        /// GetEntryAssembly can return null when the code is called from unmanaged code.
        /// </summary>
        public string GP_GetVersionNo()
        {
            Assembly _thisAssembly = Assembly.GetEntryAssembly();
            AssemblyName _thisAssemblyName = _thisAssembly.GetName();
            Version _thisVersion = _thisAssemblyName.Version;

            return _thisVersion.ToString();
        }
    }
}
