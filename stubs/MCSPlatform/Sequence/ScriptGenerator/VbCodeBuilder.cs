// Stand-in for the host application's SDK (PrisaDex.MCSPlatform.Sequence.ScriptGenerator): builds (VB) script code block by block.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PrisaDex.MCSPlatform.Sequence.Interfaces;

namespace PrisaDex.MCSPlatform.Sequence.ScriptGenerator
{
    /// <summary>
    /// Collects script code line by line at an indent level; block methods write the opening
    /// line, the block's body one level deeper and the closing line. <see cref="ToString"/> gives
    /// the code.
    /// </summary>
    public class VbCodeBuilder
    {
        private readonly StringBuilder code = new StringBuilder();

        /// <summary>
        /// A builder whose lines start at <paramref name="indentLevel"/>.
        /// </summary>
        public VbCodeBuilder(int indentLevel)
        {
            IndentLevel = indentLevel;
        }

        /// <summary>The indent level of the next line.</summary>
        public int IndentLevel { get; private set; }

        /// <summary>The text of a call: "name(arguments)".</summary>
        public static string FunctionCall(string functionName, params string[] arguments)
        {
            return $"{functionName}({string.Join(", ", arguments)})";
        }

        /// <summary>Adds a line of code at the current indent level, whatever indent it came with.</summary>
        public VbCodeBuilder AppendCode(string line)
        {
            code.Append(line.TrimStart().Indent(IndentLevel));
            return this;
        }

        /// <summary>Adds an empty line.</summary>
        public VbCodeBuilder AppendLine()
        {
            code.AppendLine();
            return this;
        }

        /// <summary>Adds <paramref name="text"/> as it is.</summary>
        public VbCodeBuilder Append(string text)
        {
            code.Append(text);
            return this;
        }

        /// <summary>Goes one indent level deeper.</summary>
        public VbCodeBuilder Indent()
        {
            IndentLevel++;
            return this;
        }

        /// <summary>Goes back one indent level.</summary>
        public VbCodeBuilder UnIndent()
        {
            IndentLevel--;
            return this;
        }

        /// <summary>Lets <paramref name="block"/> add its code here.</summary>
        public VbCodeBuilder AppendCodeBlock(Action<VbCodeBuilder> block)
        {
            block(this);
            return this;
        }

        /// <summary>Adds "Sub name()" with <paramref name="body"/>.</summary>
        public VbCodeBuilder SubroutineDeclaration(string name, Action<VbCodeBuilder> body)
        {
            return SubroutineDeclaration(name, Enumerable.Empty<IVariableInfo>(), body);
        }

        /// <summary>Adds "Sub name(parameters)" with <paramref name="body"/>.</summary>
        public VbCodeBuilder SubroutineDeclaration(string name, IEnumerable<IVariableInfo> parameters, Action<VbCodeBuilder> body)
        {
            return Block($"Sub {name}({Parameters(parameters)})", body, "End Sub");
        }

        /// <summary>Adds "Function name(parameters) As returnType" with <paramref name="body"/>.</summary>
        public VbCodeBuilder FunctionDeclaration(string name, List<IVariableInfo> parameters, string returnType, Action<VbCodeBuilder> body)
        {
            return Block($"Function {name}({Parameters(parameters)}) As {returnType}", body, "End Function");
        }

        /// <summary>Adds "If condition Then" with <paramref name="ifBlock"/> and, if given, an Else part.</summary>
        public VbCodeBuilder IfStatement(string condition, Action<VbCodeBuilder> ifBlock, Action<VbCodeBuilder> elseBlock = null)
        {
            AppendCode($"If {condition} Then");
            Indent();
            ifBlock(this);
            UnIndent();
            if (elseBlock != null)
            {
                Block("Else", elseBlock, null);
            }

            return AppendCode("End If");
        }

        /// <summary>Adds "If condition Then" with <paramref name="ifBlock"/>, and "Else" with <paramref name="elseBlock"/>.</summary>
        public VbCodeBuilder IfElseStatement(string condition, Action<VbCodeBuilder> ifBlock, Action<VbCodeBuilder> elseBlock)
        {
            return IfStatement(condition, ifBlock, elseBlock);
        }

        /// <summary>Adds "For variable As Type = start To end Step step" with <paramref name="body"/>.</summary>
        public VbCodeBuilder ForLoop(VariableInfo variable, string start, string end, string step, Action<VbCodeBuilder> body)
        {
            return Block($"For {variable.Name} As {variable.Type} = {start} To {end} Step {step}", body, "Next");
        }

        /// <summary>Adds "For Each variable As Type In collection" with <paramref name="body"/>.</summary>
        public VbCodeBuilder ForEachLoop(VariableInfo variable, string collection, Action<VbCodeBuilder> body)
        {
            return Block($"For Each {variable.Name} As {variable.Type} In {collection}", body, "Next");
        }

        /// <summary>Adds "With variable" with <paramref name="body"/>.</summary>
        public VbCodeBuilder WithStatement(VariableInfo variable, Action<VbCodeBuilder> body)
        {
            return Block($"With {variable.Name}", body, "End With");
        }

        /// <summary>Adds the call "name(arguments)".</summary>
        public VbCodeBuilder SubroutineCall(string name, params string[] arguments)
        {
            return AppendCode(FunctionCall(name, arguments));
        }

        /// <summary>Declares <paramref name="target"/> with the result of the call "functionName(arguments)".</summary>
        public VbCodeBuilder FunctionCall(VariableInfo target, string functionName, params string[] arguments)
        {
            return AppendCode($"Dim {target.Name} As {target.Type} = {FunctionCall(functionName, arguments)}");
        }

        /// <summary>The code collected so far.</summary>
        public override string ToString()
        {
            return code.ToString();
        }

        private static string Parameters(IEnumerable<IVariableInfo> parameters)
        {
            return string.Join(", ", parameters.Select(parameter => $"{parameter.Name} As {parameter.Type}"));
        }

        private VbCodeBuilder Block(string opening, Action<VbCodeBuilder> body, string closing)
        {
            AppendCode(opening);
            Indent();
            body(this);
            UnIndent();
            return closing == null ? this : AppendCode(closing);
        }
    }
}
