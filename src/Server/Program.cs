/*
 * Runs the invoice manager until a console line is read, then stops it.
 */
using Common.Helper;
using SF.InvoiceManager;

using (InvoiceManager invoiceManager = new InvoiceManager())
{
    invoiceManager.Start();
    Console.ReadLine();
    invoiceManager.Stop();
    Logger.Info($"{invoiceManager.Function} stopped");
}
