/*
 * Read-only static properties that return fixed descriptive text about the assembly's author,
 * license and download location, plus the running assembly's version.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Helper
{
    public class About
    {
        public static String Author { get { return "Deniz Arslan"; } }
        public static String AboutAuthor { get { return "He graduated from electrical engineering department in 1997. He has been developing software professionally since 2002. In various companies; he developed personnel attendance systems, parking lot automation, environmental security, telemetric control, nurse call, GSM-GPRS communication, alarm control systems and e-government projects. Since 2009, he is developing software infrastructure for e-government projects."; } }
        public static String AuthorContactInfo { get { return "author@mail.example"; } }
        public static String License { get { return "Freeware"; } }
        public static String LicenseDescription { get { return "This assembly may be used without payment but may not be modified, re-distributed or reverse-engineered without author's permission."; } }
        public static String DownloadURL { get { return "https://downloads.example/releases/view/118381"; } }
        /// <summary>
        /// Reads the version of the assembly that contains this class, formatted as dot-separated
        /// parts such as 1.0.0.0.
        /// </summary>
        public static String CurrentAssemblyVersion { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }
    }
}
