/*
 * Immutable records hold the results of SQL login provisioning: the admin permission probe,
 * per-database ERP info, and the final outcome.
 */
using LordeMex.Agent.Sql;

namespace LordeMex.Agent.Setup;

public sealed record AdminProbe(string Login, bool IsSysadmin, bool IsSecurityAdmin, bool HasAlterAnyLogin,
    bool IntegratedOnly, int MajorVersion, string ProductVersion, string ServerName)
{
    /// <summary>
    /// True if any one of the three permission flags is set; IntegratedOnly is not considered.
    /// </summary>
    public bool CanCreateLogin => IsSysadmin || IsSecurityAdmin || HasAlterAnyLogin;
}

public sealed record DbInfo(string Name, string ErpType, bool CanGrant)
{
    /// <summary>
    /// Matching is case-sensitive, so "Logo" or any unknown value shows a dash.
    /// </summary>
    public string ErpLabel => ErpType switch { "logo" => "Logo", "nebim" => "Nebim V3", _ => "—" };
}

public sealed record ProvisionResult(string Login, string Password, PermissionReport Verified,
    ErpDetection Erp, bool LoginExisted);
