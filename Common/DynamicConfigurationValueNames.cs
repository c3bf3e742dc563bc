using System;

namespace Common
{
    /// <summary>
    /// Names of the values in the dynamic configuration.
    /// </summary>
    public static class DynamicConfigurationValueNames
    {
        #region Domain Level
        /// <summary>
        /// Anonymous group name. Name of the group created for FTP site on IIS server.
        /// </summary>
        /// <value>The anonymous group.</value>
        public static String AnonymousGroup { get { return "AnonymousGroup"; } }

        /// <summary>
        /// Bitness to use: 32/64
        /// </summary>
        /// <value>The bitness.</value>
        public static String Bitness { get { return "Bitness"; } }

        /// <summary>
        /// ColdFusion administrator password. Plain text password used to log in to the administrator.
        /// </summary>
        /// <value>The cf admin password.</value>
        public static String CFAdminPass { get { return "CFAdminPass"; } }

        /// <summary>
        /// CFIDE path. Path to the CFIDE directory in administrator. Used for installing repository mappings.
        /// </summary>
        /// <value>The CFIDE path.</value>
        public static String CFIDEPath { get { return "CFIDEPath"; } }


        /// <summary>
        /// CFWebService URL. URL to the CFWebService used to log site events.
        /// </summary>
        /// <value>The CF web service URL.</value>
        public static String CFWebServiceURL { get { return "CFWebServiceURL"; } }

        /// <summary>
        /// Cleanup temporary files day interval. How often to clean up temp files folder in domains.
        /// </summary>
        /// <value>The cleanup temp files day interval.</value>
        public static String CleanupTempFilesDayInterval { get { return "CleanupTempFilesDayInterval"; } }

        /// <summary>
        /// Cleanup time. The time of day when to cleanup things like iis log files and temp files.
        /// </summary>
        /// <value>The cleanup time.</value>
        public static String CleanupTime { get { return "CleanupTime"; } }

        /// <summary>
        /// Version of ColdFusion to use.
        /// </summary>
        /// <value>The cold fusion version.</value>
        public static String ColdFusion { get { return "ColdFusion"; } }

        /// <summary>
        /// Email notify address. When temporary failures happen and need to be manually resolved an email will be sent to this email address.
        /// </summary>
        /// <value>The notifcation email address.</value>
        public static String EmailNotifyAddress { get { return "EmailNotifyAddress"; } }

        /// <summary>
        /// Name you wish the FTP site to be named during install. If blank the FTP site will not be created.
        /// </summary>
        /// <value>The FTP site.</value>
        public static String FTPSite { get { return "FTPSite"; } }

        /// <summary>
        /// Group name to use for the server access; user will be added to this group.
        /// </summary>
        /// <value>The FTP group.</value>
        public static String FTPGroup { get { return "FTPGroup"; } }

        /// <summary>
        /// Examples: C:\, E:\
        /// </summary>
        /// <value>The home directory.</value>
        public static String HomeDirectory { get { return "HomeDirectory"; } }

        /// <summary>
        /// IIS 7.0
        /// </summary>
        /// <value>The II S version.</value>
        public static String IISVersion { get { return "IISVersion"; } }

        /// <summary>
        /// Installs or upgrades jakarta ColdFusion connector in IIS.
        /// </summary>
        /// <value><c>true</c> if [add jakarta]; otherwise, <c>false</c>.</value>
        public static String AddJakarta { get { return "AddJakarta"; } }

        /// <summary>
        /// Path to where the jakara connector dll is stored.
        /// </summary>
        /// <value>The jakarta path.</value>
        public static String jakartaPath { get { return "jakartaPath"; } }

        /// <summary>
        /// Used to determine if this is a new install or not. If value is blank or GLOBAL_VALUE it will be considered a fresh install.
        /// </summary>
        /// <value>The pre prop.</value>
        public static String PreProp { get { return "PreProp"; } }

        /// <summary>
        /// Await period between removal of logs folder.
        /// </summary>
        /// <value>The remove IIS logs day interval.</value>
        public static String RemoveIisLogsDayInterval { get { return "RemoveIisLogsDayInterval"; } }

        /// <summary>
        /// Password for control repository. Used to upload binaries.
        /// </summary>
        /// <value>The repo password.</value>
        public static String repoPassword { get { return "repoPassword"; } }

        /// <summary>
        /// Username for control repository. Used to force order upgrade and manage writable states.
        /// </summary>
        /// <value>The repo user.</value>
        public static String repoUser { get { return "repoUser"; } }

        /// <summary>
        /// Shared SSL Iis site id number. This site id number is meant to be used by domains and weblets to expose SSL services
        /// </summary>
        /// <example>1</example>
        /// <value>The shared SSL site.</value>
        public static String SharedSSLSiteId { get { return "SharedSSLSiteId"; } }

        /// <summary>
        /// Gets the statistic check time.
        /// </summary>
        /// <value>The statistic check time.</value>
        public static String StatisticCheckTime { get { return "StatisticCheckTime"; } }

        /// <summary>
        /// Zip up and archive IIS logs day interval.
        /// </summary>
        /// <value>The zip IIS logs day interval.</value>
        public static String ZipIisLogsDayInterval { get { return "ZipIisLogsDayInterval"; } }

        #endregion

        #region Weblet Level
        /// <summary>
        /// Version of Railo to use.
        /// </summary>
        /// <value>The railo.</value>
        public static String Railo { get { return "Railo"; } }

        /// <summary>
        /// Path to the tomcat files.
        /// </summary>
        /// <value>The tomcat path.</value>
        public static String TomcatPath { get { return "TomcatPath"; } }

        #endregion

        /// <summary>
        /// Gets the name of the mail site.
        /// </summary>
        /// <value>The name of the mail site.</value>
        public static String MailSite { get { return "MailSite"; } }

        /// <summary>
        /// Gets the railo admin password.
        /// </summary>
        /// <value>The railo admin password.</value>
        public static String RailoAdminPassword { get { return "RailoAdminPassword"; } }

        /// <summary>
        /// Gets the tomcat admin password.
        /// </summary>
        /// <value>The tomcat admin password.</value>
        public static String TomcatAdminPassword { get { return "TomcatAdminPassword"; } }

        /// <summary>
        /// Gets the tomcat admin user.
        /// </summary>
        /// <value>The tomcat admin user.</value>
        public static String TomcatAdminUser { get { return "TomcatAdminUser"; } }

        /// <summary>
        /// Gets the add mail binding.
        /// </summary>
        /// <value>The add mail binding.</value>
        public static String AddMailBinding { get { return "AddMailBinding"; } }

        /// <summary>
        /// Path to the ISAPI_Rewrite isapi plugin dll.
        /// </summary>
        /// <value>The ISAPI_Rewrite.</value>
        public static String ISAPI_Rewrite { get { return "ISAPI_Rewrite"; } }
    }
}
