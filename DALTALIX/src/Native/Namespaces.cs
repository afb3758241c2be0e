/*
 * Namespaces that the driver, device, USB and volume files import but that hold none of the
 * types those files use (left over from earlier splits of the library). They are declared here,
 * empty, so that the imports resolve.
 */
namespace DALTALIX.Configuration
{
}

namespace DALTALIX.Native.Win32.user
{
}

namespace DALTALIX.Native.Enum
{
    /// <summary>
    /// Access rights of an access token (winnt.h TOKEN_*), as OpenProcessToken takes them.
    /// </summary>
    [System.Flags]
    public enum tTOKEN : uint
    {
        ASSIGN_PRIMARY = 0x0001,
        DUPLICATE = 0x0002,
        IMPERSONATE = 0x0004,
        QUERY = 0x0008,
        QUERY_SOURCE = 0x0010,
        ADJUST_PRIVILEGES = 0x0020,
        ADJUST_GROUPS = 0x0040,
        ADJUST_DEFAULT = 0x0080,
    }
}

namespace DALTALIX.Basic
{
}

namespace DALTALIX.LowLevel
{
}

namespace DALTALIX.Accessors
{
}

namespace DALTALIX.HDC.Config
{
}

namespace DALTALIXApp
{
}

namespace DALTALIXAdmin.Properties
{
}

namespace DALTALIX.Back2Back
{
}

namespace DALTALIX.Xml.Schema
{
}

namespace DALTALIX.LocalPolicyValues
{
}

namespace DALTALIXResource
{
}

namespace DALTALIXBase.Xml
{
}

namespace Menu
{
}

namespace DALTALIX.WMI
{
}

namespace DALTALIX.Agent.Discovery
{
}

namespace DALTALIX.Functions.RemediationUtility
{
}

namespace LanlaNex
{
}
