using System.Windows.Forms;

namespace BelraTix
{
    // Placeholder until the integrity tool issue lands.
    public class FBIntegrity : Form
    {
    }
}
