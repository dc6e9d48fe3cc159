// Stand-in for uSync.Expansions.Core (the maker's shared library for the paid uSync add-ons): the attribute that states the user permissions a processing strategy requires.
namespace uSync.Expansions.Core.Strategies;

/// <summary>The user permissions a processing strategy requires (any one of them).</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class uSyncStrategyRequirementsAttribute(params string[] requires) : Attribute
{
    public string[] Requires { get; } = requires;
}
