// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure): marks what measurement scripts may use.
using System;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>
    /// Marks a class, property or method as visible to measurement scripts.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, Inherited = true)]
    public sealed class ScriptableAttribute : Attribute
    {
    }
}
