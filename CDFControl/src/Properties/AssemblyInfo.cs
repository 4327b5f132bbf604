using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("CDFControl.Tests")]
