// Stand-in for the host application's WPF controls (PrisaDex.WpfControls): the entry box for a value with units.
using System.Windows.Controls;

namespace PrisaDex.WpfControls
{
    /// <summary>
    /// Entry box for a value; the stand-in is a plain text box whose Text binds to the value.
    /// </summary>
    public class GenericUnitsEntryControl : TextBox
    {
    }
}
