/*
 * Applies one-time data updates; performUpdates runs the furigana update, whose completion is
 * stored as a setting so it does not run again.
 */
using System.Linq;
using BelraTix.Model;

namespace BelraTix.Utils
{
    /**
     * Update application datafiles or database entities from one version to another
     */
    class AppUpdater
    {
        private const string KEY_FURIGANA_UPDATE = "update_furigana";

        private static void furiganaUpdate() {
            // The SYNCLOG change runs only for a Japanese UI culture, before the flag is set, and
            // when at least one device is known. The splash is closed so the warning is not shown
            // alongside it.
            if (System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "ja" && !AppSettings.Instance.getBool(KEY_FURIGANA_UPDATE, false) && MModel.Instance.getDevicesList().Count > 0)
            {
                Db.Dao.Instance.execNq("UPDATE SYNCLOG SET VER=10001 WHERE TYPE=4");
                Program.closeSplash();
                System.Windows.Forms.MessageBox.Show(Properties.Resources.furigana_update, "", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }

            // The flag is set whatever the outcome above, so fresh installs and other cultures
            // skip the change for good.
            if (!AppSettings.Instance.getBool(KEY_FURIGANA_UPDATE, false))
            {
                AppSettings.Instance.setSettings(KEY_FURIGANA_UPDATE, true);
                AppSettings.save();
            }
        }

        public static void performUpdates()
        {
            furiganaUpdate();
        }
    }
}
