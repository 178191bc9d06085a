/*
 * Lazily creates one shared FattureInCloud invoice manager on first request.
 */
namespace Server.ObraTra.InvoiceManagers
{
    public class FattureInCloud : IInvoiceManager
    {
		#region Singleton

		private static FattureInCloud _instance;

		private static readonly object _syncRoot = new object();

		public static FattureInCloud Instance()
		{
			if (_instance == null)
			{
				lock (_syncRoot)
				{
					// Re-checked under the lock, since another thread may have created it while
					// this one waited.
					if (_instance == null)
					{
						_instance = new FattureInCloud();
					}
				}
			}
			return _instance;
		}

		#endregion
	}
}
