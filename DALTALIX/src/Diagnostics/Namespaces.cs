/*
 * Namespaces that the diagnostics files import but take no type from. They are declared here,
 * empty, so that the imports resolve.
 */
namespace DALTALIX.CSD
{
}

namespace DALTALIX.Basics
{
}

namespace Secure
{
}

namespace DALTALIX.Query.WMI
{
}

namespace DALTALIX.DriverIO.OAS
{
}

namespace DALTALIX.Native.Win32.api
{
}

namespace DALTALIX.Native.Win32.oas
{
}
