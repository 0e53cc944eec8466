using System.Reflection;
using System.Runtime.CompilerServices;
//
// General Information about an assembly is controlled through the following
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
//
[assembly: AssemblyCompany("Belrabex")]
[assembly: AssemblyProduct("Belrabex.DownloadManager")]

[assembly: AssemblyVersion("0.8.0.57")]
[assembly: AssemblyFileVersion("0.8.0.57")]
