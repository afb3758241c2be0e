/*
 * Namespaces that files of the library import but that hold none of the types those files use:
 * the library was once split into these sub-namespaces and its types now all live in DALTALIX
 * and its topic namespaces. They are declared here, empty, so that the imports resolve.
 */
namespace DALTALIX.Interfaces
{
}

namespace DALTALIX.Interfaces.Config
{
}

namespace DALTALIX.Interface
{
}

namespace DALTALIX.Base
{
}

namespace DALTALIX.Utils
{
}

namespace DALTALIX.Utility
{
}

namespace DALTALIX.Utilities
{
}

namespace DALTALIX.Config
{
}

namespace DALTALIX.Core
{
}

namespace DALTALIX.Abstract
{
}

namespace DALTALIX.Ops
{
}

namespace DALTALIX.Msg
{
}

namespace DALTALIX.Rights
{
}

namespace DALTALIX.XPlatform
{
}

namespace DALTALIX.UpgradeLog
{
}

namespace DALTALIX.DataMarshal
{
}

namespace DALTALIX.Policies
{
}

namespace DALTALIX.Storage
{
}

namespace DALTALIX.Caching
{
}

namespace DALTALIX.FileObjects
{
}

namespace DALTALIX.CrossConnection
{
}

namespace DALTALIX.Server
{
}

namespace DALTALIX.Handler
{
}

namespace DALTALIX.Name
{
}

namespace DALTALIX.Mdm
{
}

namespace DALTALIX.Primitives.DataType
{
}

namespace DALTALIX.Primitives.Endian
{
}

namespace DALTALIX.Primitives.XmlRoutines
{
}

namespace DALTALIX.User
{
}

namespace DALTALIX.Crypto
{
}

namespace DALTALIX.SecureImpl
{
}
