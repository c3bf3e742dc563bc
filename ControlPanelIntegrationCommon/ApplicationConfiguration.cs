/*
 * Defines the data contract for the service configuration. HTTPS and authentication settings are
 * required, while the installation details and the dynamic key/value settings are optional; Order
 * fixes the element order in the serialized form.
 */
using ControlPanelIntegrationCommon.Webserver.Middleware;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ControlPanelIntegrationCommon
{
    [DataContract]
    public class HttpsConfiguration
    {
        [DataMember(Order = 1, IsRequired = true)]
        public Int32 Port { get; set; }
        [DataMember(Order = 2, IsRequired = false)]
        public String CertificateThumbprint { get; set; }
    }

    [DataContract]
    public class ApplicationConfiguration
    {
        /// <summary>
        /// installationIdString is set only by the InstallationId setter, so InstallationIdString
        /// stays null until InstallationId is assigned.
        /// </summary>
        private Guid installationId = new Guid();
        private string installationIdString;

        [DataMember(Order = 1, IsRequired = false)]
        public Guid InstallationId 
        {
            get
            {
                return installationId;
            }
            set
            {
                installationId = value;
                installationIdString = value.ToString();
            }
        }
        /// <summary>
        /// Not a data member, so it is never serialized; it mirrors InstallationId in the Guid's
        /// default string format.
        /// </summary>
        public string InstallationIdString
        {
            get 
            {
                return installationIdString;
            }
        }

        [DataMember(Order = 2, IsRequired = false)]
        public DateTime InstallationDate { get; set; }

        [DataMember(Order = 3, IsRequired = true)]
        public HttpsConfiguration Https { get; set; }

        [DataMember(Order = 4, IsRequired = true)]
        public AuthenticationConfiguration Authentication { get; set; }

        /// <summary>
        /// The App constructor copies these entries into AppSettings.
        /// </summary>
        [DataMember(Order = 5, IsRequired = false)]
        public Dictionary<String, String> DynamicConfiguration { get; set; }
    }
}
