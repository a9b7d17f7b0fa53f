using PhoenixContact.PlciDotNet;
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Console;

namespace Ixbeza.PLCIInterface
{
    /// <summary>
    /// Handler/Helper class to use when connecting to Phoenix Soft PLCs. This classes uses basic
    /// data access (non-TCP) function PhoenixContact.PlciDotNet.Interface.DataAccessService 
    /// provided for PhoenixSoft PLCs.
    /// </summary>        
    // REVIEW THIS SECTION FIRST FOR DOCUMENTATION/HELP NOTES ----------------------------
    // BE CAREFUL, IF USING VARIABLES THAT AR CONTINUOUSLY UPDATED (ARRAYS) AND ARE USED
    // BY PROGRAM IN THIS CLASS ENSURE THAT IT DOES NOT CONFLICT. USE A CLONE OF THAT
    // VARIABLE INSTEAD TO AVOID CONSISTENCY COMPLICATIONS.

    // files needed: PLCIInterface.dll
    // Hand edit generated strings at least ones before connecting to any DataAccessService
    // variableLists if needed
    public class PLCIHandler
    {
        /// <summary>
        /// Kept so that a fatal error during a read or write can reconnect to the same address.
        /// </summary>
        private string ipAddress_ = "192.168.1.1";
        private PhoenixContact.PlciDotNet.Plci myPlci_ =
            new PhoenixContact.PlciDotNet.Plci();
        private IDataAccessService myDataAccessService_ = null;

        /// <summary>
        /// Dictionary of variable name strings for each subscription, 
        /// where key is the subscription string    
        /// </summary>
        private Dictionary<string, Subscription> subList_ = 
            new Dictionary<string, Subscription>();
        /// <summary>
        /// Names of every subscription, kept across disconnects so Connect can create the
        /// subscriptions again; subList_ holds only those live on the current service.
        /// </summary>
        private Dictionary<string, IList<string>> varNames_ = 
            new Dictionary<string, IList<string>>();

        /// <summary>
        /// Consecutive null subscription reads, counted over all subscriptions together;
        /// ReadVariableValues rebuilds a subscription once this exceeds 3.
        /// </summary>
        private int misses_ = 0;

        /// <summary>
        /// Connect to a PhoenixSoft PLC with a given IP, 
        /// from which access to all variableLists is possible        
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        public bool Connect(string ipAddress)
        {
            ipAddress_ = ipAddress;
            try
            {
                // DisconnectDispose sets myPlci_ to null, so a reconnect needs a new instance.
                if (myPlci_ == null)
                    myPlci_ = new PhoenixContact.PlciDotNet.Plci();
                myPlci_.Connect(ipAddress_, 41100, 2000);
                myDataAccessService_ =
                    myPlci_.GetService<PhoenixContact.PlciDotNet.IDataAccessService>();
                // Creates subscriptions for names stored by Subscribe while not connected or
                // dropped by an earlier disconnect.
                RepopulateSubscriptions();
                // Set only after the service and subscriptions exist; an exception other than the
                // two caught below propagates to the caller.
                Connected = true;
                return Connected;
            }
            catch (PhoenixContact.PlciDotNet.Exception.BadAllocPlciException e)
            {
                WriteLine("{0}, {1}\n", "BadAllocPlciException", e.Message);
                // A failure partway through leaves a partly built connection, so both objects are
                // disposed and Connected is false.
                DisconnectDispose();
            }
            catch (PhoenixContact.PlciDotNet.Exception.FatalPlciException e)
            {
                WriteLine("{0}, {1}\n", "FatalPlciException", e.Message);
                DisconnectDispose();
            }
            return false;
        }

        /// <summary>
        /// DataAccessService - Create subscription:
        /// If a Subscription is created, it is considered as a 
        /// “Fast Data Cyclic PLC interface access mechanism” 
        /// NOTE: Variables to be accessed are of String type and must follow coding convention
        /// e.g LD syntax       GLOBAL0.someVar, GLOBAL0.someVarArray[1],GLOBAL0.somevararray[2].someVarSTRUCT.anothervaribale 
        /// e.g ST syntax       GLOBAL0.someVar, GLOBAL0.someVarArray.[1],GLOBAL0.somevararray.[2].someVarSTRUCT.anothervaribale 
        /// <seealso cref="StructureConverter.GenerateVariables(object, string)"/>
        /// for help on generating naming convention for custom structures.
        /// </summary>
        /// <param name="variableList">NOTE: Variables to be accessed are of String type and must follow coding convention
        /// e.g LD syntax       GLOBAL0.someVar, GLOBAL0.someVarArray[1],GLOBAL0.somevararray[2].someVarSTRUCT.anothervaribale 
        /// e.g ST syntax       GLOBAL0.someVar, GLOBAL0.someVarArray.[1],GLOBAL0.somevararray.[2].someVarSTRUCT.anothervaribale
        /// See StructureConverter class for help on generating naming convention for custom structures.
        /// </param>
        /// <seealso cref="StructureConverter.GenerateVariables(object, string)"/>
        public void Subscribe(string subName, IList<string> variableList)
        {
            // Dictionary.Add throws ArgumentException for a name already in use, before anything
            // else changes. The list is kept as given, not copied, so later changes to it reach
            // subscriptions recreated after a reconnect.
            varNames_.Add(subName, variableList);

            // Without a service only the names are stored; Connect creates the subscription.
            if (myDataAccessService_ != null)
                subList_.Add(subName, myDataAccessService_.CreateSubscription(variableList));
        }

        /// <summary>
        /// Reinitialize variable names to dataaccessservice
        /// </summary>
        private void RepopulateSubscriptions()
        {
            foreach (string key in varNames_.Keys)
            {
                if (!subList_.ContainsKey(key) && myDataAccessService_ != null)
                    subList_.Add(key, myDataAccessService_.CreateSubscription(
                        varNames_[key]));
            }
        }

        public void DisconnectDispose()
        {
            if (myDataAccessService_ != null)
            {
                // Subscriptions are destroyed through the service, so this must come before the
                // service is disposed. varNames_ is kept for the next Connect.
                DestroySubscriptions();
                myDataAccessService_.Dispose();
                myDataAccessService_ = null;
            }
            if (myPlci_ != null)
            {
                myPlci_.Dispose();
                myPlci_ = null;
            }
            // A second call finds both fields null and only resets Connected and prints.
            Connected = false;
            WriteLine("Connection status Disconnected!");
        }

        /// <summary>
        /// Returns the live dictionary; changing it changes what Connect recreates.
        /// </summary>
        public Dictionary<string, IList<string>> VariableNames
        {
            get
            {
                return varNames_;
            }
        }

        public bool Connected { get; private set; }

        /// <summary>
        /// Read original global variable (e.g "GLOBAL0.sometestVar") 
        /// throguh basic data access service            
        /// </summary>
        /// <param name="variable"></param>
        /// <returns></returns>
        public object ReadVariableValue(string variable)
        {
            IList<string> variableNames = new List<string>() { variable };
            IList<object> variableValues = ReadVariableValues(variableNames);
            // An empty list, from not being connected or from an error caught by
            // ReadVariableValues, gives null.
            if (variableValues.Count > 0)
                return variableValues[0];
            return null;
        }

        /// <summary>
        /// Read variables through subscription created by subscription string. Fast cyclic PLC data, 
        /// suited for continuously getting variable (arrays).        
        /// </summary>
        /// <param name="subscription"></param>
        /// <returns></returns>
        public IList<object> ReadVariableValues(string subscription)
        {
            IList<object> values = null;
            // An unknown name gives null, unlike the direct overload, which gives an empty list.
            if (!subList_.Keys.Contains<string>(subscription))
                return values;

            // Example: four null reads in a row leave misses_ at 4, so the fifth read rebuilds the
            // subscription before reading.
            Subscription fastVariable = subList_[subscription];
            //check subscription is valid
            if (misses_ > 3 || fastVariable == null)
                ReconnectSub(subscription);
            fastVariable = subList_[subscription]; //read the subscription ReconnectSub put there
            try
            {
                if (myDataAccessService_ != null)
                    values = myDataAccessService_.GetResponse(fastVariable);
            }
            catch (PhoenixContact.PlciDotNet.Exception.FatalPlciException e)
            {
                Console.WriteLine("FatalPlciException, {0}", e.Message);
                DisconnectDispose();
                // After a fatal error the connection is rebuilt; this read still returns null and,
                // if the reconnect works, counts as a miss.
                Connect(ipAddress_);
            }
            catch (PhoenixContact.PlciDotNet.Exception.RecoverablePlciException e)
            {                               
                // Recoverable errors are only logged; values stays null and counts as a miss.
                // Misses count only while a service exists; without one the counter goes back to
                // 0.
                Console.WriteLine(e.GetType().Name + ", {0}", e.Message);
            }

            //check whether subscription has become invalid
            if (myDataAccessService_ != null && values == null)
                misses_++; //Helps data access services always remain subscribed
            else
                misses_ = 0;

            return values;
        }

        /// <summary>
        /// Replaces the entry in place so the key stays. Failures destroying the old subscription
        /// are ignored so a broken one still gets replaced; CreateSubscription is outside the try,
        /// so its errors reach the caller.
        /// </summary>
        private void ReconnectSub(string subscription)
        {
            if (varNames_.ContainsKey(subscription) && subList_.ContainsKey(subscription))
            {
                try
                {
                    if (subList_[subscription] != null)
                        myDataAccessService_.DestroySubscription(subList_[subscription]);
                }
                catch { }
                subList_[subscription] =
                    myDataAccessService_.CreateSubscription(varNames_[subscription]);
            }
        }

        /// <summary>
        /// Read variables (not through subcriptions): better for non-cyclic variables.
        /// </summary>        
        /// <param name="variableNames"></param>
        /// <returns></returns>
        public IList<object> ReadVariableValues(IList<string> variableNames)
        {
            // Starts empty, not null: not being connected or a caught error gives an empty list.
            IList<object> variableValues = new List<object>();
            try
            {
                if (myDataAccessService_ != null)
                    variableValues = myDataAccessService_.ReadVariables(variableNames);
            }
            catch (PhoenixContact.PlciDotNet.Exception.FatalPlciException e)
            {
                Console.WriteLine("FatalPlciException, {0}", e.Message);
                DisconnectDispose();
                // Reconnects to the last address; this call still returns the empty list.
                Connect(ipAddress_);
            }
            catch (PhoenixContact.PlciDotNet.Exception.RecoverablePlciException e)
            {
                Console.WriteLine(e.GetType().Name + ", {0}", e.Message);
            }
            return variableValues;
        }

        /// <summary>
        /// Write original global variable (e.g "GLOBAL0.someTestVar", "GLOBAL0.someTestVar[3].abc[0].int_arr[2]", etc);  
        /// New global variables might have to be handwritten to or from this class
        /// </summary>        
        /// <param name="variableName"></param>
        /// <param name="variableValue"></param>
        public void WriteVariableValue(string variableName, object variableValue)
        {
            IList<string> variableNames = new List<string>() { variableName };
            IList<object> variableValues = new List<object>() { variableValue };
            WriteVariableValues(variableNames, variableValues);
        }

        /// <summary>
        /// Write variables
        /// </summary>
        /// <param name="variableNames"></param>
        /// <param name="variableValues"></param>
        public void WriteVariableValues(IList<string> variableNames, 
            IList<object> variableValues)
        {
            // Mismatched counts write nothing and report nothing; so does a call while not
            // connected.
            if (variableNames.Count != variableValues.Count)
                return;
            try
            {
                if (myDataAccessService_ != null)
                    myDataAccessService_.WriteVariables(variableNames, variableValues);
            }
            catch (PhoenixContact.PlciDotNet.Exception.FatalPlciException e)
            {
                Console.WriteLine("FatalPlciException, {0}", e.Message);
                DisconnectDispose();
                Connect(ipAddress_);                
            }
            catch (PhoenixContact.PlciDotNet.Exception.RecoverablePlciException e)
            {
                Console.WriteLine(e.GetType().Name + ", {0}", e.Message);
            }
        }

        /// <summary>
        /// Destroy/Kill a subscription
        /// </summary>
        /// <param name="subscription"></param>
        /// <returns></returns>
        public bool UnSubscribe(string subscription)
        {
            try
            {
                // Names go first so the subscription is not recreated on the next Connect, even
                // when destroying it fails below.
                if (varNames_.Keys.Contains<string>(subscription))
                    varNames_.Remove(subscription);
                if (subList_.Keys.Contains<string>(subscription))
                {
                    Subscription sub = subList_[subscription];
                    subList_.Remove(subscription);
                    myDataAccessService_.DestroySubscription(sub);
                    // True only when a live subscription existed. Names stored while disconnected
                    // are removed but give false, as does an error from DestroySubscription.
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Destroy all subscriptions (fast cyclic synchronous PLC data)
        /// </summary>
        public void UnSubscribe()
        {
            // Clearing varNames_ too keeps Connect from recreating them.
            DestroySubscriptions();
            varNames_.Clear();
        }

        /// <summary>
        /// Destroy all subscriptions (fast cyclic synchronous PLC data)
        /// </summary>
        private void DestroySubscriptions()
        {
            //Remove all Subscriptions
            foreach (var sub in subList_.Values)
            {
                // One failing destroy must not stop the rest; subList_ is cleared whatever the
                // outcome.
                try
                {
                    myDataAccessService_.DestroySubscription(sub);
                }
                catch { }
            }
            subList_.Clear();
        }
    }
}
