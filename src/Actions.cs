/*
 * Rules shared by the setup window's commands.
 */
using System.Linq;

namespace TelleMex.Manager
{
    internal static class Actions
    {
        /// <summary>
        /// True only for a port number 1-65535 written in decimal digits alone, so that int.Parse
        /// after it cannot throw; "+80", " 80", "80.0" and "70000" are false.
        /// </summary>
        internal static bool IsPort(string s)
        {
            return !string.IsNullOrEmpty(s) && s.Length <= 5 && s.All(c => c >= '0' && c <= '9')
                && int.Parse(s) is int port && port >= 1 && port <= 65535;
        }
    }
}
