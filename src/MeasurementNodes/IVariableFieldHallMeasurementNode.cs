namespace PrisaDex.MeasurementNodes
{
    /// <summary>
    /// Marks a Hall measurement node that sweeps the field itself (a variable-field node).
    /// </summary>
    public interface IVariableFieldHallMeasurementNode
    {
    }
}
