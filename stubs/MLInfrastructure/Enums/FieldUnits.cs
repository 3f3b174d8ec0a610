// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure.Enums): units of a magnetic field.
namespace PrisaDex.MLInfrastructure.Enums
{
    /// <summary>
    /// Units of a magnetic field value.
    /// </summary>
    public enum FieldUnits
    {
        /// <summary>Tesla.</summary>
        Tesla,

        /// <summary>Gauss (1e-4 T).</summary>
        Gauss,

        /// <summary>Oersted (1e-4 T in vacuum).</summary>
        Oersted
    }
}
