using ZENTANOR.Core.Primitives.Enums;
using System;
using System.Globalization;

namespace ZENTANOR.Core.Classes
{
    /// <summary>
    /// Represents any robot program variables, these can be set within the robot program itself and are useful to check during execution.
    /// Create a new variable to set them.
    /// </summary>
    public class Variable
    {
        /// <summary>
        /// The unique identifier for the variable, this is the name that the driver will output as.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// The value the variable holds (as a <see cref="string"/>).
        /// </summary>
        public string State { get; private set; }

        /// <summary>
        /// Type of variable, this is important to get the right output value during export. The associated robot driver should convert this as needed.
        /// </summary>
        public VariableType Type { get; private set; }

        /// <summary>
        /// Optional identifier encapuslating this variable. This allows for different drivers to create equally named variables without them interfering with each other.
        /// </summary>
        public string Parent { get; private set; } = string.Empty;

        /// <summary>
        /// Creates a new variable instance that can then be inserted into the <see cref="ZENTANOR.Core.Classes.Robot"/>
        /// </summary>
        /// <param name="name">Sets name, <see cref="Name"/></param>
        /// <param name="state">Sets state, <see cref="State"/></param>
        public Variable(string name, bool state)
        {
            Name = name;
            // Stored as "True" or "False", which GetStateBool reads back.
            State = Convert.ToString(state);
            Type = VariableType.Bool;
        }

        /// <summary>
        /// Creates a new variable instance that can then be inserted into the <see cref="ZENTANOR.Core.Classes.Robot"/>
        /// </summary>
        /// <param name="name">Sets name, <see cref="Name"/></param>
        /// <param name="state">Sets state, <see cref="State"/></param>
        public Variable(string name, float state)
        {
            Name = name;
            // Invariant culture keeps '.' as decimal point, so "1.5" reads back the same in any
            // locale.
            State = Convert.ToString(state, CultureInfo.InvariantCulture);
            Type = VariableType.Float;
        }

        /// <summary>
        /// Creates a new variable instance that can then be inserted into the <see cref="ZENTANOR.Core.Classes.Robot"/>
        /// </summary>
        /// <param name="name">Sets name, <see cref="Name"/></param>
        /// <param name="state">Sets state, <see cref="State"/></param>
        public Variable(string name, int state)
        {
            Name = name;
            State = Convert.ToString(state, CultureInfo.InvariantCulture);
            Type = VariableType.Integer;
        }

        /// <summary>
        /// Creates a new variable instance that can then be inserted into the <see cref="ZENTANOR.Core.Classes.Robot"/>
        /// </summary>
        /// <param name="name">Sets name, <see cref="Name"/></param>
        /// <param name="state">Sets state, <see cref="State"/></param>
        public Variable(string name, string state)
        {
            Name = name;
            State = state;
            Type = VariableType.String;
        }

        /// <summary>
        /// Empty variable instance, this creates a variable with the Name 'Default'. This should most likely be avoided.
        /// </summary>
        public Variable()
        {
            Name = "Default";
            State = "";
            Type = VariableType.String;
        }

        /// <summary>
        /// Get <see cref="State"/> as a <see cref="float"/>
        /// </summary>
        /// <returns></returns>
        public float GetStateFloat()
        {
            return Convert.ToSingle(State, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Get <see cref="State"/> as a <see cref="bool"/>
        /// </summary>
        /// <returns></returns>
        public bool GetStateBool()
        {
            return Convert.ToBoolean(State);
        }

        /// <summary>
        /// Get <see cref="State"/> as a <see cref="int"/>
        /// </summary>
        /// <returns></returns>
        public int GetStateInteger()
        {
            return Convert.ToInt32(State, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Get <see cref="State"/> as a <see cref="short"/>
        /// </summary>
        /// <returns></returns>
        public short GetStateShort()
        {
            return Convert.ToInt16(State, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Get <see cref="State"/> as an <see cref="string"/>
        /// </summary>
        /// <returns></returns>
        public string GetStateString()
        {
            // Numeric and bool types are parsed and printed again so the text has one form; a bad
            // State throws here rather than being passed on.
            switch (Type)
            {
                case VariableType.Bool:
                    return GetStateBool().ToString();
                case VariableType.Float:
                    return GetStateFloat().ToString(CultureInfo.InvariantCulture);
                case VariableType.Integer:
                    return GetStateInteger().ToString(CultureInfo.InvariantCulture);
                case VariableType.String:
                default:
                    return State;
            }


        }

    }
}
