using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BelraTix.Model;

namespace BelraTix.Tests.Support
{
    /// <summary>
    /// Pairs a device as a phone and a user do: PairRequest over TCP, Accept in the pairing
    /// dialog, GetRequestStatus and CommitRequest; then closes the device settings window that
    /// the program opens.
    /// </summary>
    public static class Pairing
    {
        public static Device pair(AppHost app, string uid)
        {
            using (Phone phone = new Phone())
            {
                long id = request(phone, uid);
                click(app, dialog<FPairRequest>(app), "b_accept");
                phone.call("belratix.GetRequestStatus", id);
                phone.callStruct("belratix.CommitRequest", id);
            }
            click(app, dialog<FDeviceSettings>(app), "b_cancel");
            return MModel.Instance.getDevice(uid);
        }

        public static long request(Phone phone, string uid)
        {
            return (long)phone.call("belratix.PairRequest", new { uid, device = "device", model = "model", brand = "brand" });
        }

        /// <summary>
        /// The open window of that type, once the program has shown it.
        /// </summary>
        public static T dialog<T>(AppHost app) where T : Form
        {
            T f = null;
            AppHost.waitFor(() => (f = app.ui(() => Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible))) != null);
            return f;
        }

        /// <summary>
        /// A form's designer field, e.g. a control by its name.
        /// </summary>
        public static T field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static void click(AppHost app, Form f, string button)
        {
            app.ui(() => field<Button>(f, button).PerformClick());
        }
    }
}
