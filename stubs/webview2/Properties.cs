// Stands in for the WebView2 SDK off Windows (see Core.cs). The tests build the event arguments
// WebView2 itself would hand to the app's handlers.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Ralbenex.Oracle.Tests")]
