// Stand-in for Phoenix Contact's PLCI .NET library (PhoenixContact.PlciDotNet) and for a
// soft PLC on this machine: in process, no network, no threads, no timing.
using PhoenixContact.PlciDotNet.Exception;
using System;
using System.Collections.Generic;
using System.Net;

namespace PhoenixContact.PlciDotNet
{
    /// <summary>
    /// Connection to the soft PLC, which answers only on a loopback address.
    /// </summary>
    public class Plci : IDisposable
    {
        private IDataAccessService dataAccessService_ = null;

        public void Connect(string ipAddress, ushort port, ushort timeout)
        {
            IPAddress address;
            if (!IPAddress.TryParse(ipAddress, out address) || !IPAddress.IsLoopback(address))
                throw new FatalPlciException("No soft PLC answers at '" + ipAddress + "'");
            dataAccessService_ = new DataAccessService();
        }

        public T GetService<T>()
        {
            return (T)dataAccessService_;
        }

        public void Dispose()
        {
            dataAccessService_ = null;
        }
    }

    public interface IDataAccessService : IDisposable
    {
        Subscription CreateSubscription(IList<string> variableNames);
        IList<object> GetResponse(Subscription subscription);
        IList<object> ReadVariables(IList<string> variableNames);
        void WriteVariables(IList<string> variableNames, IList<object> variableValues);
        void DestroySubscription(Subscription subscription);
    }

    /// <summary>
    /// A list of variables read together, until it is destroyed.
    /// </summary>
    public class Subscription
    {
        internal Subscription(IList<string> variableNames)
        {
            VariableNames = variableNames;
        }

        internal IList<string> VariableNames { get; private set; }

        internal bool Destroyed { get; set; }
    }

    /// <summary>
    /// The soft PLC's variables: one table for the process, kept across connections.
    /// </summary>
    internal class DataAccessService : IDataAccessService
    {
        private static readonly Dictionary<string, object> memory_ =
            new Dictionary<string, object>();

        public Subscription CreateSubscription(IList<string> variableNames)
        {
            return new Subscription(variableNames);
        }

        public IList<object> GetResponse(Subscription subscription)
        {
            if (subscription.Destroyed)
                throw new RecoverablePlciException("The subscription was destroyed");
            return ReadVariables(subscription.VariableNames);
        }

        public IList<object> ReadVariables(IList<string> variableNames)
        {
            List<object> values = new List<object>();
            foreach (string name in variableNames)
            {
                object value;
                if (!memory_.TryGetValue(name, out value))
                    throw new RecoverablePlciException("Variable '" + name + "' was never written");
                values.Add(value);
            }
            return values;
        }

        public void WriteVariables(IList<string> variableNames, IList<object> variableValues)
        {
            for (int i = 0; i < variableNames.Count; i++)
                memory_[variableNames[i]] = variableValues[i];
        }

        public void DestroySubscription(Subscription subscription)
        {
            subscription.Destroyed = true;
        }

        public void Dispose()
        {
        }
    }
}
