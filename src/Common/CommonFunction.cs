/*
 * Helpers shared by the MobileServer libraries. SQLString prepares the text of a string parameter
 * before MySqlExecutor binds it.
 */
using System.Text;

namespace lorvovel.MobileServer.Common
{
    /// <summary>
    /// 公共方法
    /// </summary>
    public class CommonFunction
    {
        /// <summary>
        /// Returns the text without its characters outside the Basic Multilingual Plane (UTF-16
        /// surrogate pairs such as emoji), which MySQL's three-byte utf8 columns refuse with
        /// "Incorrect string value". Every other character stays as it is: quotes and backslashes
        /// are left to the driver, since the value is bound as a parameter.
        /// </summary>
        public static string SQLString(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (i + 1 < text.Length && char.IsSurrogatePair(text[i], text[i + 1]))
                {
                    i++;
                    continue;
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }
    }
}
