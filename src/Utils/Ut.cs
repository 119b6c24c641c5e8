/*
 * Small string, version and time helpers; nz and nzt turn null into an empty string so callers can
 * trim and compare without null checks.
 */
using System;
using System.Reflection;

namespace BelraTix.Utils
{
    /**
     * Class with some generic function
     */
    static class Ut
    {
        public static string nz(this string s)
        {
            if (s == null) return "";
            return s;
        }

        public static string nzt(this string s)
        {
            if (s == null) return "";
            return s.Trim();
        }

        public static string nznosemic(string s)
        {
            if (s == null) return "";
            return s.Replace(';', ',');
        }

        public static bool strEquivalent(string s1, string s2)
        {
            // Drops all CR and LF characters and ignores case under the current culture, so
            // "a\r\nb" equals "AB"; null counts as empty.
            return nz(s1).Replace("\r", "").Replace("\n", "").Equals(nz(s2).Replace("\r", "").Replace("\n", ""), StringComparison.CurrentCultureIgnoreCase);
        }

        public static string AssemblyVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Compares dot-separated numeric parts from left to right: 1.2.9 vs 1.2.10 gives true,
        /// 1.2.10 vs 1.2.9 gives false, and equal versions give false. Different part counts throw,
        /// and a non-numeric part makes int.Parse throw.
        /// </summary>
        public static bool versionIsSmaller(string versiona, string versionb)
        {
            var aver = versiona.Split('.');
            var bver = versionb.Split('.');

            if (aver.Length != bver.Length) throw new Exception("version does not have the same format " + versiona + ", " + versionb);

            for (int i = 0; i < aver.Length; i++)
            {
                if (int.Parse(aver[i]) < int.Parse(bver[i])) return true;
                if (int.Parse(aver[i]) > int.Parse(bver[i])) return false;
            }

            return false;
        }

        public static String commasToSemis(this String s) {
            if (s == null) return null;
            return s.Replace(',', ';');
        }
        
        /// <summary>
        /// True when the two values are more than one second (10,000,000 ticks) apart; exactly one
        /// second counts as the same time.
        /// </summary>
        public static bool ticksDiffer(long a, long b)
        {
            long diff = Math.Abs(a - b);
            if (diff > TimeSpan.TicksPerSecond) return true;
            return false;
        }
    }
}
