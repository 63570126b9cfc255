namespace Lanvino
{
    /// <summary>Where the licence stands, as Licence evaluates the saved passcode against this PC.</summary>
    internal enum LicenceState
    {
        Missing,
        Valid,
        Expired,
        WrongAccount,
        AccountsUnread,
    }
}
