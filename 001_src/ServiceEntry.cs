using System;

namespace AldeVel
{
    public static class ServiceEntry
    {
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length != 0)
                {
                    return 2;
                }

                HostRuntime.Service();
                return 0;
            }
            catch (Exception ex)
            {
                try
                {
                    System.Diagnostics.EventLog.WriteEntry(
                        "Application",
                        "TELDAFEN Remote Host could not start: " + ex.Message,
                        System.Diagnostics.EventLogEntryType.Error);
                }
                catch
                {
                }

                return 1;
            }
        }
    }
}
