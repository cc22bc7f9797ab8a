// Stand-in for Ranorex.Core, the commercial Ranorex GUI-test engine, which is not rebuilt here.
// It holds only what the agent calls: the licence check, which never grants a licence.
namespace Ranorex.Core
{
    public static class ElementEngine
    {
        private static bool CheckLicense(bool _wait)
        {
            return false;
        }
    }
}
