/*
 * Tests the InvoiceManager program and ServerFunction's message dispatch. The first test runs the
 * assembly's entry point on empty standard input with standard output captured, and expects the
 * start message and then the stop message. The second uses Recorder, which subscribes only to
 * LastDoing, to check which messages Send passes on.
 */
using Common.Enum;
using Common.FunctionsHelper;
using SF.InvoiceManager;
using Xunit;

namespace Tests
{
    public class ServerTests
    {
        private class Recorder : ServerFunction
        {
            public Recorder() : base(Functions.InvoiceManager, new[] { MsgType.LastDoing })
            {
            }

            public List<MsgModels> Received { get; } = new List<MsgModels>();

            protected override void OnStartup()
            {
            }

            protected override void IncomingMsg(MsgModels msg)
            {
                Received.Add(msg);
            }

            public override void Stop()
            {
            }

            protected override void dispose()
            {
            }
        }

        [Fact]
        public void Server_AtEndOfInput_StartsAndStopsInvoiceManager()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Empty input makes the program reach the end of its input at once, so Main returns by
            // itself.
            Console.SetIn(new StringReader(""));
            Console.SetOut(output);
            try
            {
                // Main takes a string array, so an empty array is passed as its only argument.
                typeof(InvoiceManager).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Matches("InvoiceManager started(.|\n)*InvoiceManager stopped", output.ToString());
        }

        [Fact]
        public void Send_HandsOnlySubscribedTypesToIncomingMsg()
        {
            using (Recorder function = new Recorder())
            {
                MsgModels lastDoing = new MsgModels { Type = MsgType.LastDoing };
                function.Send(lastDoing);
                // Type 99 is not among Recorder's subscribed types, so Send must not pass it on.
                function.Send(new MsgModels { Type = (MsgType)99 });

                Assert.Same(lastDoing, Assert.Single(function.Received));
            }
        }
    }
}
