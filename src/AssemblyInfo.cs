using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows;

// General Information about an assembly is controlled through the following
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("Application Optimization")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyCompany("")]
[assembly: AssemblyProduct("Application Optimization")]
[assembly: AssemblyCopyright("")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Setting ComVisible to false makes the types in this assembly not visible
// to COM components.  If you need to access a type in this assembly from
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]
// This attribute specifies the location where theme-specific resource dictionaries are stored.
// ResourceDictionaryLocation.None means the resources are not stored in theme-specific resource dictionaries.
// ResourceDictionaryLocation.SourceAssembly means the resources are stored in the main assembly's resource dictionary.

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version
//      Build Number
//      Revision
//

[assembly: AssemblyVersion("9.1.10011.2963")]
[assembly: AssemblyFileVersion("9.1.10011.2963")]

// The tests reach the program's internal models and view models.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ApplicationOptimization.Tests")]
