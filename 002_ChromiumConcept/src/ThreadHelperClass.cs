using System.Windows.Forms;

namespace ChromiumConcept
{
    /// <summary>
    /// Calls on a form from threads other than its own
    /// </summary>
    public static class ThreadHelperClass
    {
        /// <summary>
        /// Refreshes the form on its own thread; a null form does nothing
        /// </summary>
        public static void Refresh(Form form)
        {
            if (form == null || form.IsDisposed || !form.IsHandleCreated)
                return;
            if (form.InvokeRequired)
                form.Invoke((MethodInvoker)form.Refresh);
            else
                form.Refresh();
        }
    }
}
