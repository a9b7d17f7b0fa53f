/*
 * Exercises PLCIHandler against an in-process PLC whose variable table is static, so written
 * values outlive a handler and a connection. Each test therefore uses variable names of its own.
 * The tests cover connecting, direct reads and writes, named subscriptions, unsubscribing,
 * reconnecting, and subscriptions on variables not yet written.
 */
using System.Collections.Generic;
using Xunit;

namespace Ixbeza.PLCIInterface.Tests
{
    /// <summary>
    /// PLCIHandler against the stand-in soft PLC, whose variable table the whole process
    /// shares: each test writes variables of its own.
    /// </summary>
    public class PLCIHandlerTests
    {
        /// <summary>
        /// Fails the calling test at once if the loopback connection is refused.
        /// </summary>
        private static PLCIHandler ConnectedHandler()
        {
            PLCIHandler handler = new PLCIHandler();
            Assert.True(handler.Connect("127.0.0.1"));
            return handler;
        }

        [Fact]
        public void Connect_Loopback_Connects_EmptyAddress_Fails()
        {
            Assert.True(ConnectedHandler().Connected);

            PLCIHandler handler = new PLCIHandler();
            // An empty address fails to parse, so the PLC's Connect throws; the handler is
            // expected to turn that into false.
            Assert.False(handler.Connect(""));
            Assert.False(handler.Connected);
        }

        [Fact]
        public void WriteThenRead_Direct_UnknownVariable_And_CountMismatch_GiveNothing()
        {
            PLCIHandler handler = ConnectedHandler();
            List<string> names = new List<string> { "GLOBAL0.directA", "GLOBAL0.directB" };
            handler.WriteVariableValues(names, new List<object> { 7, 2.5 });

            Assert.Equal(new object[] { 7, 2.5 }, handler.ReadVariableValues(names));
            Assert.Equal(2.5, handler.ReadVariableValue("GLOBAL0.directB"));
            // Reading a never-written variable makes the PLC throw; a list read is expected to
            // yield an empty list, a single read null.
            Assert.Empty(handler.ReadVariableValues(new List<string> { "GLOBAL0.directUnknown" }));
            Assert.Null(handler.ReadVariableValue("GLOBAL0.directUnknown"));

            // Two names but one value: the mismatch is expected to write nothing, so directC stays
            // unwritten and reads as null.
            handler.WriteVariableValues(new List<string> { "GLOBAL0.directC", "GLOBAL0.directD" },
                new List<object> { 1 });
            Assert.Null(handler.ReadVariableValue("GLOBAL0.directC"));
        }

        [Fact]
        public void Subscribe_BeforeConnect_ReadsInOrder_UnknownSubscription_IsNull()
        {
            PLCIHandler handler = new PLCIHandler();
            List<string> names = new List<string> { "GLOBAL0.subA", "GLOBAL0.subB" };
            // Subscribing before Connect is expected to be kept and set up on connecting, and
            // values written afterwards still show, because each read fetches current values.
            handler.Subscribe("sub", names);
            Assert.True(handler.Connect("127.0.0.1"));
            handler.WriteVariableValues(names, new List<object> { 3, "on" });

            Assert.Equal(new object[] { 3, "on" }, handler.ReadVariableValues("sub"));
            // An unknown subscription name gives null, unlike the empty list for an unknown
            // variable.
            Assert.Null(handler.ReadVariableValues("unknown"));
        }

        [Fact]
        public void UnSubscribe_ByName_ThenAll()
        {
            PLCIHandler handler = ConnectedHandler();
            handler.WriteVariableValue("GLOBAL0.unsubA", 1);
            handler.Subscribe("one", new List<string> { "GLOBAL0.unsubA" });
            // Both subscriptions name the same variable but stay independent, so removing one
            // leaves the other readable.
            handler.Subscribe("two", new List<string> { "GLOBAL0.unsubA" });

            Assert.True(handler.UnSubscribe("one"));
            Assert.Null(handler.ReadVariableValues("one"));
            // A name already removed returns false.
            Assert.False(handler.UnSubscribe("one"));

            // Without a name, every subscription is removed.
            handler.UnSubscribe();
            Assert.Empty(handler.VariableNames);
            Assert.Null(handler.ReadVariableValues("two"));
        }

        [Fact]
        public void DisconnectDispose_ThenConnect_RecreatesSubscriptions()
        {
            PLCIHandler handler = ConnectedHandler();
            List<string> names = new List<string> { "GLOBAL0.reconA", "GLOBAL0.reconB" };
            handler.WriteVariableValues(names, new List<object> { 4, 5 });
            handler.Subscribe("recon", names);

            // Disconnecting is expected to keep subscription names, so the reconnect recreates
            // them and reads the values written earlier.
            handler.DisconnectDispose();
            Assert.False(handler.Connected);
            Assert.Null(handler.ReadVariableValues("recon"));

            Assert.True(handler.Connect("127.0.0.1"));
            Assert.Equal(new object[] { 4, 5 }, handler.ReadVariableValues("recon"));
        }

        [Fact]
        public void Subscription_MissingMoreThanThreeReads_DeliversOnceWritten()
        {
            PLCIHandler handler = ConnectedHandler();
            List<string> names = new List<string> { "GLOBAL0.missA", "GLOBAL0.missB" };
            handler.Subscribe("miss", names);
            // Five reads fail while the variables are unwritten; the subscription is expected to
            // survive them.
            for (int i = 0; i < 5; i++)
                Assert.Null(handler.ReadVariableValues("miss"));

            handler.WriteVariableValues(names, new List<object> { 8, 9 });
            Assert.Equal(new object[] { 8, 9 }, handler.ReadVariableValues("miss"));
        }
    }
}
