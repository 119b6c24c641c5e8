using System.Windows.Forms;

namespace BelraTix
{
    /// <summary>
    /// A double-buffered ListView, so the log list does not flicker while rows are added.
    /// </summary>
    public class DBListView : ListView
    {
        public DBListView()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }
    }
}
