namespace DRAROLIO.Communication.Contracts.Authentication
{
    /// <summary>
    /// Handed in by the library's caller: gives the authorisation code that the client sends as its auth cookie.
    /// </summary>
    public interface IClientAuthenticationValueGetter
    {
        string GetAuthorizationCode();
    }
}
