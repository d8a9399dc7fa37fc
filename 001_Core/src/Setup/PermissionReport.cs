namespace LordeMex.Agent.Setup;

/// <summary>
/// SQL kimliğinin veritabanında sahip olduğu yetkilerin özeti.
/// </summary>
public sealed record PermissionReport(
    string Login,
    bool CanSelect,
    bool IsSysadmin,
    bool IsDbOwner,
    bool IsWriter,
    bool CanInsert,
    bool CanUpdate,
    bool CanDelete,
    bool CanAlter)
{
    /// <summary>Rol üyeliği ya da INSERT/UPDATE/DELETE/ALTER yetkilerinden biri varsa yazma var sayılır.</summary>
    public bool HasWrite => IsSysadmin || IsDbOwner || IsWriter || CanInsert || CanUpdate || CanDelete || CanAlter;
}
