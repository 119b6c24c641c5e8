using System.Windows.Forms;
using BelraTix.Model;

namespace BelraTix
{
    // Placeholder until the pairing issue lands.
    public class FDeviceSettings : Form
    {
        public Device DeviceObj { get; set; }
    }
}
