using System.Linq;
using System.Windows.Forms;
using BelraTix.Model;

namespace BelraTix.Tests.Support
{
    /// <summary>
    /// Makes a paired device as an accepted pairing request does (MModel.newDevice), and closes
    /// the device settings window that the program then opens.
    /// </summary>
    public static class Pairing
    {
        public static Device pair(AppHost app, string uid)
        {
            Device d = new Device { Uid = uid, Brand = "brand", Model = "model", SDevice = "device" };
            MModel.Instance.newDevice(d);
            AppHost.waitFor(() => app.ui(() => Application.OpenForms.OfType<FDeviceSettings>().Any(f => f.Visible)));
            app.ui(() =>
            {
                foreach (Form f in Application.OpenForms.OfType<FDeviceSettings>().ToList()) f.Close();
            });
            return d;
        }
    }
}
