namespace DRAROLIO.Communication.Contracts.Authentication
{
    /// <summary>
    /// Handed in by the library's caller: tells the host whether a client's auth cookie value is valid.
    /// </summary>
    public interface IHostAuthenticator
    {
        bool ValidateValue(string value);
    }
}
