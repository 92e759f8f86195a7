/*
 * String helpers: an ASCII-only lowercase conversion and a substring test that takes an explicit
 * comparison mode.
 */
namespace Lanralin.Core {
    public static class Ext {
        public static string FastToLower(this string value) {
            char[] res = null;
            for (int i = 0; i < value.Length; i++) {
                char c = value[i];
                if (c >= 'A' && c <= 'Z') {
                    // The copy is made only at the first 'A'–'Z' found, so input without one comes
                    // back as the same instance; non-ASCII letters are left as they are.
                    if (res == null)
                        res = value.ToCharArray();
                    res[i] = (char)(c + 32);
                }
            }
            if (res == null)
                return value;
            return new string(res);
        }
        public static bool Contains(this string source, string toCheck, System.StringComparison comp) {
            return source.IndexOf(toCheck, comp) >= 0;
        }
    }
}
