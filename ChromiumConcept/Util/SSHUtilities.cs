using System;

namespace ChromiumConcept.Util
{
    /// <summary>
    /// The date the licence checks compare against
    /// </summary>
    public static class SSHUtilities
    {
        public static DateTime GetDate()
        {
            return DateTime.Now;
        }
    }
}
