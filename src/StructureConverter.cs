/*
 * Maps between an object tree and flat lists of PLC variable paths and values, using reflection
 * over public fields. The variable walk goes depth first through fields and array elements. It
 * descends into any type that shares the root object's namespace or is an array, and treats
 * everything else as a leaf. The value walk uses the same rule, so each value sits at the same
 * position as its path. Populating goes the other way: it parses each dotted, bracketed path and
 * writes the value into the matching field or element. The namespace rule lives in one static
 * field, which each public generate method resets from its root.
 */
using PhoenixContact.PlciDotNet;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;



//REVIEW THIS SECTION FIRST FOR DOCUMENTATION/HELP NOTES ----------------------------

//NOTE: THIS CLASS AUTOMATICALLY CONVERTS GENERIC STRUCTURE OR CUSTOM/USER DEFINED TYPES
//(STRUCTURES)
//1. Generate global variables and or variable names out of given structures
//WHERE GLOBAL VARIABLES CAN BE MADE TO READ-WRITE THROGUH BASIC DATA ACCESS SERVICES IN SOME
//IMPLEMENTATIONS AND ALSO THROUGH SUBSCRIPTIONS IN OTHERS.

//2. Rebuild Structure from global variables (e.g from values of subscriptions).

namespace Ixbeza.PLCIInterface
{
    public static class StructureConverter
    {
        /// <summary>
        /// Generates variable strings which can be accessed globally through (eg) 
        /// DataAccessService.ReadVariables. Arrays and custom structures with arrays are
        /// handled automatically.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static List<String> GenerateVariables(object obj, string parent)        
        {
            // Stored statically so every recursive call can decide what counts as a nested
            // structure; the value is shared by all calls.
            nameSpace_ = obj.GetType().Namespace;
            // The root starts at base index 0; only fields marked with BaseIndexAttribute shift
            // their array numbering.
            return GenerateVariables(obj, parent, obj.GetType(), 0);
        }

        private static string nameSpace_ = "";

        private static List<string> GenerateVariables(object obj, string parent, Type type,
            int baseIndex)
        {
            List<string> variables = new List<string>();
            FieldInfo[] fields = type.GetFields();
            string newParent = "";
            if (type.IsArray)
            {
                //If object is array type
                //base object getValue
                Type elemType = type.GetElementType();
                IEnumerable objectArray = obj as IEnumerable;

                int i = baseIndex;
                foreach (object item in objectArray)
                {                    
                        // Example: an int[2] field "arr" marked [BaseIndex(1)] under "GLOBAL0.s"
                        // gives "GLOBAL0.s.arr[1]" and "GLOBAL0.s.arr[2]".
                        newParent = parent + "[" + i.ToString() + "]";

                    // Nested arrays and structure elements get the same base index passed down, so
                    // in an array of arrays every dimension starts at it.
                    if (elemType.Namespace == nameSpace_ || elemType.IsArray)
                        variables.AddRange(GenerateVariables(item, newParent, elemType,baseIndex));
                    else
                        variables.Add(newParent);
                    i++;
                }
            }
            else
            {
                foreach (FieldInfo fi in fields)
                {
                    Type fieldType = fi.FieldType;

                    newParent = parent + "." + fi.Name;
                    // The incoming base index is replaced for each field, so an attribute on one
                    // field never affects a sibling; unmarked fields count from 0.
                    baseIndex = GetBaseIndex(fi);
                    // A field typed from another namespace, even a composite one, is emitted as a
                    // single leaf name.
                    if (fieldType.Namespace == nameSpace_ || fieldType.IsArray)
                        variables.AddRange(GenerateVariables(fi.GetValue(obj), newParent, 
                                                                fieldType, baseIndex));
                    else
                        variables.Add(newParent);
                }
            }                       
            return variables;
        }

        /// <summary>
        /// Get variable values from structure. Using the GenerateVariables(), custom structures
        /// can be recreated.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>    
        public static IList<object> GenerateVariableValues(object obj)
        {
            // Sets the same shared namespace as GenerateVariables, so for the same kind of root
            // the values come out in the order of the generated names.
            nameSpace_ = obj.GetType().Namespace;
            return GenerateVariableValues(obj, obj.GetType());
        }

        private static IList<object> GenerateVariableValues(object obj, Type type)
        {
            List<object> variableValues = new List<object>();
            FieldInfo[] fields = type.GetFields();
            if (type.IsArray)
            {
                //If object is array type
                //base object getValue
                Type elemType = type.GetElementType();
                IEnumerable objectArray = obj as IEnumerable;
                // Elements are added in enumeration order, matching the indices GenerateVariables
                // emits.
                foreach (object item in objectArray)
                {
                    if (elemType.Namespace == nameSpace_ || elemType.IsArray)
                        variableValues.AddRange(GenerateVariableValues(item, elemType));
                    else
                        variableValues.Add(item);
                }
            }
            else
            {
                foreach (FieldInfo fi in fields)
                {
                    Type fieldType = fi.FieldType;
                    if (fieldType.Namespace == nameSpace_ || fieldType.IsArray)                    
                        variableValues.AddRange(GenerateVariableValues(fi.GetValue(obj), 
                                                                                fieldType));                    
                    else
                        variableValues.Add(fi.GetValue(obj));
                }
            }
            return variableValues;
        }

        /// <summary>
        /// Populates custom structures/types that exist in other than root level. e.g SomeType.SomeType2.someVar, 
        /// </summary>
        /// <param name="obj">given structure that will be populated</param>
        /// <param name="parentName">the name of structure that will be populated</param>
        /// <param name="variableNames">Variable names</param>
        /// <param name="variableValues">Variable values.</param>
        /// <returns></returns>
        public static object PopulateStructValues(object obj, string parentName, 
            IList<string> variableNames, IList<object> variableValues)
        {
            // i is the position in variableValues, so names and values must be in the same order
            // and variableValues must hold at least as many entries as variableNames.
            int i = 0;
            string nameInParent;

            // Queue processing of structureLocationString of form e.g                      
            // abcStructs[1].structID or substruct.abcStructs[1].substruct2.somevar or etc..
            foreach (string name in variableNames)
            {              
                // Example: with parentName "GLOBAL0.s", "GLOBAL0.s.sub.x" becomes "sub.x"; Replace
                // removes every occurrence, not only the leading one.
                nameInParent = name.Replace(parentName + ".", ""); //Remove parent from string
                // The returned root is carried into the next name's call; a null variableValues
                // list writes null into every named field.
                obj = PopulateStructValue(obj, nameInParent,
                    variableValues != null ? variableValues[i] : null);                    

                i++;
            }
            return obj;

        }

        /// <summary>
        /// Returns 0 when the field has no BaseIndexAttribute, so unmarked arrays are treated as
        /// zero based.
        /// </summary>
        private static int GetBaseIndex(FieldInfo fi)
        {
            var attribute = fi.GetCustomAttribute<BaseIndexAttribute>();
            if (attribute != null)
                return attribute.BaseIndex;
            return 0;
        }

        private static object PopulateStructValue(object obj, string variableName, 
            object variableValue)
        {
            // Only the first segment is handled here; the rest is passed down recursively, one
            // level per dot.
            string[] subNames = variableName.Split('.');
            string colName = subNames[0];
            if (subNames.Length > 1)
            {
                // Example: "sub.abc[1].x" gives colName "sub" and toBeContinued "abc[1].x".
                string toBeContinued = variableName.Substring(subNames[0].Length + 1);

                if (colName.Contains('[')) // => structureArray
                {
                    // colIndex keeps everything after the field name: "abc[2].x" gives "abc" and
                    // "[2].x". GetValueAtIndex splits on ']' and ignores the trailing ".x".
                    string colNameOnly = variableName.Split('[')[0];
                    string colIndex = variableName.Substring(colNameOnly.Length);

                    FieldInfo fi = obj.GetType().GetField(colNameOnly);
                    int baseIndex = GetBaseIndex(fi);
                    IList objmember = (IList)fi.GetValue(obj);

                    // The element is fetched, populated and stored back, because a value-type
                    // element comes out as a boxed copy and changes to it would otherwise be lost.
                    object value = GetValueAtIndex(objmember, colIndex, baseIndex);
                    SetValueAtIndex(objmember, colIndex, baseIndex,
                        PopulateStructValue(value, toBeContinued, variableValue));
                }
                else // => substructure
                {
                    // Same read, populate and write-back pattern for a nested field, since
                    // FieldInfo.GetValue returns a copy when the field is a struct.
                    object objmember = obj.GetType().GetField(subNames[0]).GetValue(obj);
                    obj.GetType().GetField(subNames[0]).SetValue(obj,
                        PopulateStructValue(objmember, toBeContinued, variableValue));

                }
            }

            else if (subNames.Length == 1)
            {
                // With no dot left, this segment is the target itself: either an array element or
                // a plain field.
                if (colName.Contains('[')) // => structureArray
                {
                    string colNameOnly = variableName.Split('[')[0];
                    string colIndex = variableName.Substring(colNameOnly.Length);

                    FieldInfo fi = obj.GetType().GetField(colNameOnly);
                    int baseIndex = GetBaseIndex(fi);
                    IList objmember = (IList)fi.GetValue(obj);

                    // Example: "arr[3]" on a field with base index 1 writes list element 2.
                    SetValueAtIndex(objmember, colIndex, baseIndex, variableValue);
                }
                else                // => value
                    obj.GetType().GetField(colName).SetValue(obj, variableValue);
            }

            return obj;
        }

        private static object GetValueAtIndex(object obj, string indexString, int baseIndex)
        {
            string[] subIndices = indexString.Split(']');

            int index = 0;
            // "[1][2].x" splits into "[1", "[2", ".x". More than two parts means another bracket
            // follows, so the call recurses into element 1 minus base with "[2].x", using the same
            // base at each level. An index that isn't an integer returns obj unchanged.
            if (int.TryParse(subIndices[0].Replace("[", ""), out index))
            {
                if (subIndices.Length > 2)
                {
                    string restOfIndices = indexString.Substring(indexString.IndexOf(']') + 1);
                    return GetValueAtIndex(((IList)obj)[index - baseIndex], restOfIndices,
                                            baseIndex);
                }
                else
                    return ((IList)obj)[index - baseIndex];
            }
            else
                return obj;
        }

        private static void SetValueAtIndex(object obj, string indexString, int baseIndex,
                                                                      object variableValue)
        {
            string[] subIndices = indexString.Split(']');
            int index = 0;
            // An index that isn't an integer leaves the list untouched. Otherwise the last bracket
            // writes into the list in place, which reaches the caller because arrays are reference
            // types.
            if (int.TryParse(subIndices[0].Replace("[", ""), out index))
            {
                if (subIndices.Length > 2)
                {
                    // Example: "[1][2]" splits into "[1", "[2", "", so "[2]" is applied to the
                    // inner list taken from the outer one.
                    string restOfIndices = indexString.Substring(indexString.IndexOf(']') + 1);
                    SetValueAtIndex(((IList)obj)[index - baseIndex], restOfIndices, baseIndex,
                                                                              variableValue);
                }
                else
                    ((IList)obj)[index - baseIndex] = variableValue;
            }
        }
    }
}
