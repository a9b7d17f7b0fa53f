/*
 * Connects to the PLC at the first argument's address, or at loopback when none is given, and
 * writes a Station's fields out as flat PLC variables. It then subscribes to those variables under
 * one name, reads them into a fresh Station and prints each name beside its value.
 * StructureConverter turns an object into parallel lists of names and values and rebuilds one from
 * them, so both lists must keep the same order.
 */
using Ixbeza.PLCIInterface;
using System.Collections.Generic;
using static System.Console;

namespace PLCIExample
{
    public struct Pump
    {
        public int Speed;
        public bool Running;
    }

    public class Station
    {
        public Pump Pump;
        /// <summary>
        /// BaseIndex(1) makes this array's variable names start at [1], so the three levels become
        /// Levels[1] to Levels[3].
        /// </summary>
        [BaseIndex(1)]
        public double[] Levels = new double[3];
    }

    /// <summary>
    /// Writes a structure to the PLC, subscribes its variables and reads them back.
    /// Usage: PLCIExample [PLC address, 127.0.0.1 when none is given]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string ipAddress = args.Length > 0 ? args[0] : "127.0.0.1";
            PLCIHandler handler = new PLCIHandler();
            if (!handler.Connect(ipAddress))
            {
                WriteLine("Could not connect to the PLC at {0}", ipAddress);
                return 1;
            }

            Station station = new Station();
            station.Pump = new Pump { Speed = 1200, Running = true };
            // The array length sets how many Levels variables are generated, here three.
            station.Levels = new double[] { 0.5, 1.25, 2.0 };
            List<string> names = StructureConverter.GenerateVariables(station, "GLOBAL0.station");
            handler.WriteVariableValues(names, StructureConverter.GenerateVariableValues(station));

            handler.Subscribe("station", names);
            Station readBack = (Station)StructureConverter.PopulateStructValues(new Station(),
                "GLOBAL0.station", names, handler.ReadVariableValues("station"));
            IList<object> values = StructureConverter.GenerateVariableValues(readBack);
            // Values regenerated from readBack come out in the same order as names, so index i
            // pairs each name with its value.
            for (int i = 0; i < names.Count; i++)
                WriteLine("{0} = {1}", names[i], values[i]);

            WriteLine("GLOBAL0.station.Pump.Speed read directly = {0}",
                handler.ReadVariableValue("GLOBAL0.station.Pump.Speed"));

            handler.UnSubscribe("station");
            handler.DisconnectDispose();
            return 0;
        }
    }
}
