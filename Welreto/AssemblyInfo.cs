using System.Runtime.CompilerServices;

// The tests drive the client's internal form and screens.
[assembly: InternalsVisibleTo("Welreto.Tests")]
