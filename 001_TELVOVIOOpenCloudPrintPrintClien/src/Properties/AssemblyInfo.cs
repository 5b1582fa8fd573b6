using System.Runtime.CompilerServices;

// The tests print through the document renderers, which are internal.
[assembly: InternalsVisibleTo("TELVOVIO.OpenCloudPrint.Tests")]
