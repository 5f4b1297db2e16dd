// The device (stubs/Phone) and the tests reach the stand-in's internals.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Phone")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]
