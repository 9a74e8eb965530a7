// Stand-in for the maker's vault helpers (Melnotro.VaultCommon): slave (read only) mode is the
// "SlaveMode" setting, false by default.
using System.Configuration;

namespace Melnotro.VaultCommon
{
    public static class VaultUtils
    {
        public static bool IsSlaveMode { get; set; } = ConfigurationManager.AppSettings["SlaveMode"] == "true";
    }
}
