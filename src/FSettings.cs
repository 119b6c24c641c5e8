using System.Windows.Forms;

namespace BelraTix
{
    // Placeholder until the settings issue lands.
    public class FSettings : Form
    {
    }
}
