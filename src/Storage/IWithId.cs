namespace Brarovo.Front.Api.UzFiscalModuleDalvobex.Storage
{
    /// <summary>
    /// A stored entity with its key.
    /// </summary>
    public interface IWithId<out T>
    {
        T Id { get; }
    }
}
