/*
 * Settings handed to RanorexInterface: the targeted Ranorex version and the temporary directory
 * used for logs and builds.
 */
namespace aqua.ProcessEngine
{
    public enum RanorexVersion { Ranorex_2_13, Ranorex_3_1, Ranorex_3_4, Ranorex_4_0, Ranorex_5_0, Ranorex_6_1, Ranorex_6_2, Ranorex_8, Ranorex_10, Ranorex_11 }

    public class AutomationSettings
    {
        public RanorexVersion RanorexVersion { get; set; }
        public string TempDirectory { get; set; }
    }
}
