using System.Reflection;
using System.Runtime.CompilerServices;

// Information about this assembly is defined by the following attributes. 
// Change them to the values specific to your project.

[assembly: AssemblyTitle("AgentCleanup")]
[assembly: AssemblyDescription("Agent Cleanup")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Novell Inc.")]
[assembly: AssemblyProduct("AgentCleanup")]
[assembly: AssemblyCopyright("Copyright © Novell Inc. 2012")]
[assembly: AssemblyTrademark("Novell ZENworks")]
[assembly: AssemblyCulture("")]

// The assembly version has the format "{Major}.{Minor}.{Build}.{Revision}".
// The form "{Major}.{Minor}.*" will automatically update the build and revision,
// and "{Major}.{Minor}.{Build}.*" will update just the revision.

[assembly: AssemblyVersion("17.2.0.0")]
