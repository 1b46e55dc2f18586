using System.Reflection;

// The window's caption names version 1.0; the licence check passes major and minor.
[assembly: AssemblyVersion("1.0.0.0")]
