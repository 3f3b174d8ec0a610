// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.ScriptGenerator): a variable of the generated script.
using PrisaDex.MCSPlatform.Sequence.Interfaces;

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    /// <summary>
    /// A variable of the generated (VB) script: its name, script type and optional initial value.
    /// </summary>
    public class VariableInfo : IVariableInfo
    {
        /// <summary>
        /// Describes a script variable.
        /// </summary>
        /// <param name="name">Script identifier.</param>
        /// <param name="type">Script type name.</param>
        /// <param name="initialValue">Script expression the declaration assigns, or null.</param>
        /// <param name="description">Free text.</param>
        /// <param name="isGlobal">Whether the variable is declared at script level.</param>
        /// <param name="byRef">Whether the variable is passed by reference.</param>
        /// <param name="isByRef">Same as <paramref name="byRef"/>.</param>
        /// <param name="isRequired">Marks a variable the code needs (host bookkeeping; the declaration is the same).</param>
        /// <param name="isTransient">Marks a working variable (host bookkeeping; the declaration is the same).</param>
        /// <param name="isNonEditable">Marks a variable the user does not edit (host bookkeeping; the declaration is the same).</param>
        /// <param name="useVarDeclaration">Declares the variable where it is used (the declaration is the same).</param>
        /// <param name="isDeclaration">Marks a declared variable (the declaration is the same).</param>
        /// <param name="isLocalVar">Marks a local variable (the declaration is the same).</param>
        /// <param name="declareAsWithEvents">Marks a variable whose events the script handles (the declaration is the same).</param>
        /// <param name="initializationExpression">The initial value, when <paramref name="initialValue"/> is not given.</param>
        public VariableInfo(string name, string type, string initialValue = null, string description = null, bool isGlobal = false, bool byRef = false, bool isByRef = false,
            bool isRequired = false, bool isTransient = false, bool isNonEditable = false, bool useVarDeclaration = false, bool isDeclaration = false, bool isLocalVar = false,
            bool declareAsWithEvents = false, string initializationExpression = null)
        {
            Name = name;
            Type = type;
            InitialValue = initialValue ?? initializationExpression;
            Description = description;
            IsGlobal = isGlobal;
            IsByRef = byRef || isByRef;
        }

        /// <summary>Script identifier.</summary>
        public string Name { get; set; }

        /// <summary>Script type name.</summary>
        public string Type { get; set; }

        /// <summary>Script expression the declaration assigns, or null.</summary>
        public string InitialValue { get; }

        /// <summary>Free text.</summary>
        public string Description { get; }

        /// <summary>Whether the variable is declared at script level.</summary>
        public bool IsGlobal { get; }

        /// <summary>Whether the variable is passed by reference.</summary>
        public bool IsByRef { get; }

        /// <summary>The script expression that reads the variable's value.</summary>
        public string InlineCode => Name;

        /// <summary>
        /// The declaration line "Dim name As Type[ = initialValue]", indented by
        /// <paramref name="depth"/> levels and ended with a line break. With
        /// <paramref name="declareAsNew"/> false an existing variable is re-declared the same way.
        /// With <paramref name="declareOnly"/> the initial value is left out; <paramref name="initialize"/>,
        /// <paramref name="withVal"/> and <paramref name="isDeclaration"/> ask for the default line.
        /// </summary>
        public string BuildCode(int depth = 0, bool declareAsNew = true, bool declareOnly = false, bool initialize = false, bool withVal = false, bool isDeclaration = false)
        {
            var code = $"Dim {Name} As {Type}";
            if (InitialValue != null && !declareOnly)
            {
                code += $" = {InitialValue}";
            }

            return code.Indent(depth);
        }
    }
}
