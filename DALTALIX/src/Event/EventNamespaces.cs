/*
 * Namespaces that the event files (DataEvents, ReportEvent, PolicyEvent) import but that hold
 * none of the types they use; declared here, empty, so that the imports resolve.
 */
namespace DALTALIX.Adapters { }
namespace DALTALIX.Basal { }
namespace DALTALIX.XmlSchemas.Reporting { }
namespace DALTALIX.Group { }
namespace DALTALIX.Message { }
namespace DALTALIX.Security { }
