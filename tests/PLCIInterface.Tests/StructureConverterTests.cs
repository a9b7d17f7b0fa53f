/*
 * Checks that StructureConverter flattens a nested object into ordered variable names and values
 * and rebuilds it from them. Names follow field order: struct fields become dotted paths and array
 * elements become indexed names.
 */
using System.Collections.Generic;
using Xunit;

namespace Ixbeza.PLCIInterface.Tests
{
    public struct Motor
    {
        public int Speed;
        public bool On;
    }

    public class Line
    {
        public Motor Drive;
        /// <summary>
        /// BaseIndex(1) starts Setpoints at [1], while the unannotated Grid starts at [0].
        /// </summary>
        [BaseIndex(1)]
        public double[] Setpoints = new double[2];
        /// <summary>
        /// A jagged array gives one bracket per level, outer index first, so Grid yields [0][0],
        /// [0][1], [1][0], [1][1].
        /// </summary>
        public int[][] Grid = { new int[2], new int[2] };
    }

    public class StructureConverterTests
    {
        [Fact]
        public void Generate_ThenPopulate_RebuildsStructure()
        {
            Line line = new Line();
            line.Drive = new Motor { Speed = 1500, On = true };
            line.Setpoints = new double[] { 0.5, 1.5 };
            line.Grid = new int[][] { new int[] { 1, 2 }, new int[] { 3, 4 } };

            List<string> names = StructureConverter.GenerateVariables(line, "GLOBAL0.line");
            Assert.Equal(new[] {
                "GLOBAL0.line.Drive.Speed", "GLOBAL0.line.Drive.On",
                "GLOBAL0.line.Setpoints[1]", "GLOBAL0.line.Setpoints[2]",
                "GLOBAL0.line.Grid[0][0]", "GLOBAL0.line.Grid[0][1]",
                "GLOBAL0.line.Grid[1][0]", "GLOBAL0.line.Grid[1][1]" }, names);

            IList<object> values = StructureConverter.GenerateVariableValues(line);
            Assert.Equal(new object[] { 1500, true, 0.5, 1.5, 1, 2, 3, 4 }, values);

            // Regenerating values from the rebuilt Line must give back the same list.
            Line rebuilt = (Line)StructureConverter.PopulateStructValues(new Line(),
                "GLOBAL0.line", names, values);
            Assert.Equal(values, StructureConverter.GenerateVariableValues(rebuilt));
        }
    }
}
