namespace EvmeRen.Constants
{
    /// <summary>
    /// Scopes of the signed-in account, parsed from the user information's "scopes".
    /// </summary>
    public enum Scope
    {
        Agency,
        Use,
    }
}
