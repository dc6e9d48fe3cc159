// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the add-on licence check, which always refuses, and the add-on marker interface.
namespace uSync.Expansions.Core;

/// <summary>Answers whether an add-on is licensed; this stand-in never accepts a licence.</summary>
public class CompleteManager
{
    /// <summary>Always false: no licence key is ever accepted.</summary>
    public bool IsValid(string product, string version) => false;
}

/// <summary>Marks a class as a uSync add-on (expansion) that the licence covers.</summary>
public interface ISyncExpansion
{ }
