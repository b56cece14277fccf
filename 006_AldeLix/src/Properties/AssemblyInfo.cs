using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("AldeLix.Tests")]
