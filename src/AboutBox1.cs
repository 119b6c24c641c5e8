using System.Reflection;
using System.Windows.Forms;

namespace BelraTix
{
    // Placeholder until the about box issue lands.
    public class AboutBox1 : Form
    {
        public static string AssemblyProduct
        {
            get { return ((AssemblyProductAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0]).Product; }
        }

        public static string AssemblyVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }
    }
}
