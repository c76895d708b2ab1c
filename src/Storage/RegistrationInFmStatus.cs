namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage
{
    /// <summary>
    /// Registering is saved before the command goes to the module, so an interrupted command is
    /// checked against the module before it is sent again.
    /// </summary>
    public enum RegistrationInFmStatus
    {
        NotRegistered = 0,
        Registering = 1,
        Registered = 2,
    }
}
