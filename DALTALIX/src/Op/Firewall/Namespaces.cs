/*
 * Namespaces that the firewall, script and policy files import but that hold none of the types
 * they use (the library was once split into them). Declared here, empty, so the imports resolve.
 */
namespace DALTALIX.Op.Firewall.PacketInspection
{
}

namespace DALTALIX.Security.Cryptography
{
}

namespace DALTALIX.Solid
{
}

namespace DALTALIX.Advanced
{
}

namespace DALTALIX.SCServices.DataAccess
{
}

namespace DALTALIX.Interface.Triggers
{
}

namespace DALTALIXTray_COM
{
}

namespace XmlUtils
{
}

namespace DALTALIX.TimerThread
{
}

namespace DALTALIX.Exceptions
{
}
