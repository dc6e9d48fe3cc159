// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the licence checks, which always refuse.
namespace uSync.Expansions.Core
{
    /// <summary>Answers whether an add-on is licensed; this stand-in never accepts a licence.</summary>
    public class CompleteManager
    {
        /// <summary>Always false: no licence key is ever accepted.</summary>
        public bool IsValid(string product, string version) => false;
    }

    /// <summary>Marks a class as a uSync add-on (expansion) that the licence covers.</summary>
    public interface ISyncExpansion
    { }
}

namespace uSync.Expansions.Core.Licencing
{
    /// <summary>Checks the licence for a product; this stand-in never accepts a licence.</summary>
    public class LicenceManager
    {
        /// <summary>Always false: no licence key is ever accepted.</summary>
        public Task<bool> IsValidAsync(string product, Version version) => Task.FromResult(false);
    }
}
