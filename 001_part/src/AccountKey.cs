using TaldaDor.Core.Model;

/// <summary>Whose report it is: the computer and the Windows account it was read as; it names the mail.</summary>
internal sealed record AccountKey(string ComputerName, string Account)
{
    public static AccountKey For(Snapshot snapshot) =>
        new(snapshot.ComputerName, snapshot.SignedInUser.UserName ?? snapshot.RunContext.ProcessUser ?? "");

    public override string ToString() => $"{ComputerName} ({Account})";
}
