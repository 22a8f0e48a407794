/*
 * Sets up one shared Jot tracker that saves each Form's size, position and window state, keyed by
 * Form.Name, when FormClosed fires.
 */
using Jot;
using System.Windows.Forms;

namespace Winify.Utilities
{
    public static class WindowState
    {
        public static Tracker FormTracker = new Tracker();

        static WindowState()
        {
            FormTracker
            .Configure<Form>()
            .Id(w => w.Name)
            .Properties(w => new {w.Height, w.Width, w.Left, w.Top, w.WindowState})
            .PersistOn(nameof(Form.FormClosed));
        }
    }
}
