// Stand-in for the host application's SDK (PrisaDex.MLInfrastructure.Enums): the log category.
namespace PrisaDex.MLInfrastructure.Enums
{
    /// <summary>The category of a log message.</summary>
    public enum Category
    {
        Debug,
        Warning,
    }
}
