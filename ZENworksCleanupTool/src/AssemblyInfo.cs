using System.Reflection;
using System.Runtime.CompilerServices;

// Information about this assembly is defined by the following attributes.

[assembly: AssemblyTitle("ZENworksCleanupTool")]
[assembly: AssemblyDescription("ZENworks Clean-up Tool")]
[assembly: AssemblyProduct("ZENworksCleanupTool")]

// The same release as AgentCleanup.exe (part 005), which this tool runs.
[assembly: AssemblyVersion("17.2.0.0")]

// The tests drive the internal forms in-process.
[assembly: InternalsVisibleTo("Security.Tests")]
