namespace Server.ObraTra
{
    /// <summary>
    /// An invoice manager of the server.
    /// </summary>
    public interface IInvoiceManager
    {
    }
}
