using System.Windows.Forms;
using BelraTix.Net;

namespace BelraTix
{
    // Placeholder until the pairing issue lands.
    public class FPairRequest : Form
    {
        public void setItem(PairReqProtItem prqpi)
        {
            prqpi.fprq = this;
        }
    }
}
