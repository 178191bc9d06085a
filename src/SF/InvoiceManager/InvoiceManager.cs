/*
 * Builds a ServerFunction under Functions.InvoiceManager and hands the base one message type,
 * LastDoing; every startup, message, stop and dispose override has an empty body.
 */
using Common.Enum;
using Common.FunctionsHelper;

namespace SF.InvoiceManager
{
    public class InvoiceManager : ServerFunction
    {
        public InvoiceManager() : base(Functions.InvoiceManager, new MsgType[] { MsgType.LastDoing }) { }

        protected override void OnStartup() { }

        protected override void IncomingMsg(MsgModels msg) { }

        public override void Stop() { }

        protected override void dispose() { }
    }
}
