using System;
using System.Reflection;

namespace SyraNo
{
    /// <summary>
    /// About class, provides info about this software
    /// </summary>
    public class About
    {
        #region Author and license info
        /// <summary>
        /// Gets the author.
        /// </summary>
        /// <value>The Author.</value>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "string")]
        public static string Author => $@"Jane Roe";

        /// <summary>
        /// Gets the Author description.
        /// </summary>
        /// <value> About author</value>
        public static string AboutAuthor => 
            @"He graduated from electrical engineering department in 1997. He has been developing software professionally since 2002. In various companies; he developed personnel attendance systems, parking lot automation, environmental security, telemetric control, nurse call, GSM-GPRS communication, alarm control systems and e-government projects. Since 2009, he is developing software infrastructure for e-government projects.";

        /// <summary>
        /// Gets the author contact info.
        /// </summary>
        /// <value>Author contact info.</value>
        public static string AuthorContactInfo => $@"jane.roe@mail.example";

        /// <summary>
        /// Gets the license.
        /// </summary>
        /// <value>The license.</value>
        public static string License => $@"Freeware";

        /// <summary>
        /// Gets the license description.
        /// </summary>
        /// <value>The license description.</value>
        public static string LicenseDescription => $@"This assembly may be used without payment but may not be modified, re-distributed or reverse-engineered without author's permission.";

        /// <summary>
        /// Gets the download URL.
        /// </summary>
        /// <value>The download URL.</value>
        public static string DownloadURL => $@"https://downloads.example/releases/view/118381";
        #endregion

        /// <summary>
        /// Gets the current assembly version.
        /// </summary>
        /// <value>The current assembly version.</value>
        public static string CurrentAssemblyVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
