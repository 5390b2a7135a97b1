using System;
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
            Run(form, () => form.Refresh());
        }

        /// <summary>
        /// Runs the action on the form's thread; does nothing without a shown form
        /// </summary>
        public static void Run(Form form, Action action)
        {
            if (form == null || form.IsDisposed || !form.IsHandleCreated)
                return;
            if (form.InvokeRequired)
                form.Invoke(action);
            else
                action();
        }
    }
}
