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
        public VariableInfo(string name, string type, string initialValue = null, string description = null, bool isGlobal = false, bool byRef = false, bool isByRef = false)
        {
            Name = name;
            Type = type;
            InitialValue = initialValue;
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
        /// </summary>
        public string BuildCode(int depth = 0, bool declareAsNew = true)
        {
            var code = $"Dim {Name} As {Type}";
            if (InitialValue != null)
            {
                code += $" = {InitialValue}";
            }

            return code.Indent(depth);
        }
    }
}
