using Common.Enum;
using Common.Helper;

namespace Common.FunctionsHelper
{
    /// <summary>
    /// A message handed to server functions.
    /// </summary>
    public class MsgModels
    {
        public MsgType Type { get; set; }
    }

    /// <summary>
    /// A function of the server: started, handed the messages it subscribed to, stopped and
    /// disposed.
    /// </summary>
    public abstract class ServerFunction : IDisposable
    {
        #region [ properties ]

        private readonly MsgType[] _subscriptions;

        public Functions Function { get; }

        #endregion [ properties ]

        #region [ Constructors ]

        protected ServerFunction(Functions function, MsgType[] subscriptions)
        {
            Function = function;
            _subscriptions = subscriptions;
        }

        #endregion [ Constructors ]

        #region [ Methods ]

        protected abstract void OnStartup();

        protected abstract void IncomingMsg(MsgModels msg);

        public abstract void Stop();

        protected abstract void dispose();

        public void Start()
        {
            OnStartup();
            Logger.Info($"{Function} started");
        }

        /// <summary>
        /// Hands the message to IncomingMsg when the function subscribed to its type.
        /// </summary>
        public void Send(MsgModels msg)
        {
            if (_subscriptions.Contains(msg.Type))
            {
                IncomingMsg(msg);
            }
        }

        public void Dispose()
        {
            dispose();
        }

        #endregion [ Methods ]
    }
}
