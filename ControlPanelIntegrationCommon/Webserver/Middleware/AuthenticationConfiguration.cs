/*
 * The authentication settings as a data contract: deserialization fails when AllowedClientIPs is
 * absent, while CertificateThumbprint may be left out.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ControlPanelIntegrationCommon.Webserver.Middleware
{
    [DataContract]
    public class AuthenticationConfiguration
    {
        [DataMember(Order = 1, IsRequired = true)]
        public HashSet<String> AllowedClientIPs { get; set; }
        [DataMember(Order = 2, IsRequired = false)]
        public String CertificateThumbprint { get; set; }
    }
}
