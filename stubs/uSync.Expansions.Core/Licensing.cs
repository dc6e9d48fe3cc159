// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the product licence check, which always refuses.
namespace uSync.Expansions.Core.Licencing;

/// <summary>Checks the licence for a product; this stand-in never accepts a licence.</summary>
public class LicenceManager
{
    /// <summary>Always false: no licence key is ever accepted.</summary>
    public Task<bool> IsValidAsync(string product, Version version) => Task.FromResult(false);
}
