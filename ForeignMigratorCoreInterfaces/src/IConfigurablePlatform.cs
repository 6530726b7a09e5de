using System;
using System.Collections.Generic;
using System.Runtime.Remoting;

namespace ForeignMigratorCore
{
    /// <summary>
    /// Platform settings should be stored in session Dictionary.
    /// So second call to this function in the same session will rewrite this dictionary.
    /// </summary>
    public interface IConfigurablePlatform
    {
        void SetPlatformConfig(Guid sessionKey, string platformConfig);
    }
}
