// Stand-in for Umbraco 13's Umbraco.Cms.Core.Dashboards (absent from Umbraco 18): the old dashboard contract, so the old dashboards compile.
namespace Umbraco.Cms.Core.Dashboards;

/// <summary>An Umbraco 13 (AngularJS) dashboard.</summary>
public interface IDashboard
{
    string Alias { get; }
    string[] Sections { get; }
    string View { get; }
    IAccessRule[] AccessRules { get; }
}

/// <summary>Whether a rule grants or denies.</summary>
public enum AccessRuleType
{
    Grant,
    Deny
}

/// <summary>A dashboard access rule.</summary>
public interface IAccessRule
{
    AccessRuleType Type { get; set; }
    string? Value { get; set; }
}

/// <summary>A dashboard access rule.</summary>
public class AccessRule : IAccessRule
{
    public AccessRuleType Type { get; set; }
    public string? Value { get; set; }
}
