namespace FenriRix
{
    /// <summary>
    /// The values of the JalnoTro configuration's asign_authenticationtype option set.
    /// </summary>
    public enum AuthenticationType
    {
        FIXED,
        EMAIL,
        O365
    }
}
