// Stand-ins for the libraries that uSync.Publisher is built on and that no registry serves here
// (uSync.Core, uSync.BackOffice, uSync.Backoffice.Management.Api, uSync.Expansions.*, Jumoo.Processing.Core)
// and for the Umbraco 13 types that Umbraco 18 no longer has. Each file says what it stands in for.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("uSync.Publisher")]
