/*
 * Controls the Windows Firewall through its COM interfaces: the older INetFwMgr profile API reads
 * and switches profiles and adds or removes authorized applications and globally open ports, while
 * INetFwPolicy2 rules are created, replaced, enabled or deleted by name. AddCaltetiaRules drives
 * the main flow. It installs blocking inbound TCP and UDP rules, checks whether the configured web
 * service answers, and then installs one of two outbound rule sets. Each of those rules goes
 * through AddOrRenewRule, which deletes any same-named rule before adding the new one. Port
 * strings come from configuration flags, an internal-mode override and the port in the web service
 * URL. Most operations log exceptions and return false instead of throwing.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using NetFwTypeLib;
using BrilaVia;

#endregion

namespace SecurityManagement
{
    /// <summary>
    ///     The Windows firewall API can be used to programmatically control the Windows Firewall.
    ///     With the Windows firewall API, you can add or remove applications and globally open TCP and UDP ports.
    ///     The API also provides the ability to retrieve the current state of the firewall for a specific profile.
    /// </summary>
    /// <remarks>
    ///     <see href="https://msdn.microsoft.com/en-us/library/aa366442(v=VS.85" />
    ///     .aspx#XPSP2+_Windows_Vista+_and_Windows_7_improvements_to_the_Windows_Firewall_API
    ///     https://msdn.microsoft.com/de-de/library/windows/desktop/bb574451(v=vs.10).aspx
    /// </remarks>
    public abstract class WindowsFirewallAPIMgmt
    {
        #region private const string

        /// <summary>
        /// ProgID of the firewall manager COM class, passed to Type.GetTypeFromProgID in
        /// GetFirewallPolicy; the four fields after it play the same role for authorized
        /// applications, open ports, the INetFwPolicy2 policy and single INetFwRule objects.
        /// </summary>
        private static readonly string COM_FIREWALLMGR = g.bl(1062756169);

        private static readonly string COM_AUTHORIZEDAPPLICATION = g.bl(1062756181);

        private static readonly string COM_OPENPORT = g.bl(1062756111);

        private static readonly string COM_FIREWALLPOLICY = g.bl(1062756118);

        private static readonly string COM_FIREWALLRULE = g.bl(1062756158);

        #endregion

        #region static

        /// <summary>
        /// Shared manager object created when the type initializes. The 'as' cast in
        /// GetFirewallPolicy yields null if the created object is not an INetFwMgr, so the mutating
        /// methods check for null and create it again before use.
        /// </summary>
        private static INetFwMgr _FWPolicy = GetFirewallPolicy();

        #region const FSO_CALTETIA_XYZ_RULE

        public const string FSO_CALTETIA_INBOUND_RULE = "FSO_CALTETIA_Inbound_Rule";
        public const string FSO_CALTETIA_INBOUND_RULE_UDP = "FSO_CALTETIA_Inbound_Rule_UDP";

        public const string FSO_CALTETIA_OUTBOUND_RULE = "FSO_CALTETIA_Outbound_Rule";
        public const string FSO_CALTETIA_OUTBOUND_RULE_UDP = "FSO_CALTETIA_Outbound_Rule_UDP";
        public const string FSO_CALTETIA_OUTBOUND_RULE_PORT = "FSO_CALTETIA_Outbound_Rule_Port";

        /// <summary>
        /// Port strings for the outbound UDP rule, each built as Constants.MinPort, a separator
        /// value, then Constants.MaxPort; GetUdpPortRange picks one of the four from config flags.
        /// Despite the IP_RANGE names they are assigned to RemotePorts, not to addresses.
        /// </summary>
        private static readonly string FSO_CALTETIA_IP_RANGE_STANDARD =
            BrilaVia.Constants.MinPort + g.bl(1062752457) + BrilaVia.Constants.MaxPort;

        private static readonly string FSO_CALTETIA_IP_RANGE_8 =
            BrilaVia.Constants.MinPort + g.bl(1062752473) + BrilaVia.Constants.MaxPort;

        private static readonly string FSO_CALTETIA_IP_RANGE_14 =
            BrilaVia.Constants.MinPort + g.bl(1062752483) + BrilaVia.Constants.MaxPort;

        private static readonly string FSO_CALTETIA_IP_RANGE_ALL =
            BrilaVia.Constants.MinPort + g.bl(1062752397) + BrilaVia.Constants.MaxPort;

        /// <summary>
        /// Compared with the cloud port and its two neighbours in GetUserPortForCloudConnection to
        /// choose how the TCP port string is laid out.
        /// </summary>
        private static readonly int FSO_CALTETIA_REMOTE_PORT_UDP = 53;
        private static readonly string FSO_CALTETIA_OUTBOUND_DESCRIPTION = g.bl(1062752401);
        private static readonly string FSO_CALTETIA_INBOUND_DESCRIPTION = g.bl(1062752321);
        /// <summary>
        /// Remote address set used by both inbound rules and by every outbound rule except the
        /// online-mode rule that targets the web service's IP range.
        /// </summary>
        private static readonly string FSO_CALTETIA_REMOTE_ADDRESSES = g.bl(1062756060);

        /// <summary>
        /// Fallback used by GetCloudConnectionPort when the port read from the web service URL is 0
        /// or negative.
        /// </summary>
        private static readonly int DEFAULT_PORT = 443;

        #endregion

        /// <summary>
        /// Holds the most recent exception caught by EnableOrDisableFirewall, AuthorizeApplication,
        /// UnAuthorizeApplication, AuthorizePort or UnAuthorizePort. It is never reset on success,
        /// so it may describe an earlier failure.
        /// </summary>
        private static Exception _LastException;

        /// <summary>
        ///     Should the firewall rules affect all profiles
        /// </summary>
        public static List<NET_FW_PROFILE_TYPE_> typeList = new List<NET_FW_PROFILE_TYPE_>
                                                                {
                                                                    NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_CURRENT,
                                                                        NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_DOMAIN,
                                                                        NET_FW_PROFILE_TYPE_.NET_FW_PROFILE_STANDARD
                                                                };

        #endregion

        #region public static LastException

        /// <summary>
        /// Read-only view of _LastException, meant to be checked after a false return from one of
        /// the methods that set it.
        /// </summary>
        public static Exception LastException
        {
            get { return _LastException; }
        }

        #endregion

        #region private static GetFirewallPolicy()

        /// <summary>
        /// Instantiates the INetFwMgr COM object from its ProgID. It runs once at type
        /// initialization and again whenever a method finds _FWPolicy null.
        /// </summary>
        private static INetFwMgr GetFirewallPolicy()
        {
            var type = Type.GetTypeFromProgID(COM_FIREWALLMGR);
            return Activator.CreateInstance(type) as INetFwMgr;
        }

        #endregion

        #region private static GetAuthorizedApplication()

        /// <summary>
        /// Creates a fresh authorized-application object that is not attached to any profile; it
        /// has no effect until AuthorizeApplication adds it to a profile's collection.
        /// </summary>
        private static INetFwAuthorizedApplication GetAuthorizedApplication()
        {
            var type = Type.GetTypeFromProgID(COM_AUTHORIZEDAPPLICATION);
            return Activator.CreateInstance(type) as INetFwAuthorizedApplication;
        }

        #endregion

        #region private static GetOpenPort()

        /// <summary>
        /// Creates a detached open-port object; it only takes effect after AuthorizePort adds it to
        /// a profile's GloballyOpenPorts.
        /// </summary>
        private static INetFwOpenPort GetOpenPort()
        {
            var type = Type.GetTypeFromProgID(COM_OPENPORT);
            return Activator.CreateInstance(type) as INetFwOpenPort;
        }

        #endregion

        #region public static IsFirewallEnabled()

        /// <summary>
        ///     Determines whether the specified firewall profile is enabled.
        /// </summary>
        /// <param name="profileType">
        ///     Type of the profile. the types are:  Domain, Standard
        ///     (meaning the currently active firewall) Or Public/Private , Current (for the current profile)
        /// </param>
        /// <returns><c>true</c> if the profile type is enabled; otherwise, <c>false</c>.</returns>
        public static bool IsFirewallEnabled(NET_FW_PROFILE_TYPE_ profileType)
        {
            // Any exception from the lookup is logged and reported as false, the same as a
            // disabled profile. Unlike the mutating methods, this one does not record the
            // exception in LastException.
            try
            {
                // Serializes reads of the shared manager. This method does not recreate a null
                // _FWPolicy, so in that case lock throws ArgumentNullException, which the catch
                // turns into false.
                lock (_FWPolicy)
                {
                    return _FWPolicy.LocalPolicy.GetProfileByType(profileType).FirewallEnabled;
                }
            }
            catch (Exception err)
            {
                Logger.LogInternOrEncryptedDebug(err.ToString());
                return false;
            }
        }

        #endregion

        #region public static EnableOrDisableFirewall()

        /// <summary>
        ///     Enables or disables the specified firewall profile.
        /// </summary>
        /// <param name="profileType">
        ///     Type of the profile. the types are:  Domain, Standard
        ///     (meaning the currently active firewall) Or Public/Private , Current (for the current profile)
        /// </param>
        /// <param name="enable">
        ///     enables the firewall
        ///     true for activate the profile
        ///     false to inactivate the profile
        /// </param>
        /// <returns><c>true</c> if the profile parameters are set; otherwise, <c>false</c>.</returns>
        /// <remarks>without try/catch it could cause an security exception if turning off/on the win-fw-mgr at the wrong time</remarks>
        public static bool EnableOrDisableFirewall(NET_FW_PROFILE_TYPE_ profileType, bool enable)
        {
            try
            {
                // Recreates the manager if the static initializer's cast produced null; the other
                // mutating methods repeat this check.
                if (_FWPolicy == null)
                {
                    _FWPolicy = GetFirewallPolicy();
                }

                // The profile is written only when its current state differs, so asking for the
                // state already in place performs no write. The profile is fetched twice, once to
                // read and once to write.
                if (_FWPolicy.LocalPolicy.GetProfileByType(profileType).FirewallEnabled != enable)
                {
                    _FWPolicy.LocalPolicy.GetProfileByType(profileType).FirewallEnabled = enable;
                }
            }
            catch (Exception err)
            {
                Logger.LogInternOrEncryptedDebug(err.ToString());
                _LastException = err;
                return false;
            }
            return true;
        }

        #endregion

        #region public static IsFirewallActive

        public static bool IsFirewallActive()
        {
            try
            {
                // Walks typeList in order (current, domain, standard) and stops at the first
                // disabled profile, logging a warning that names it. IsFirewallEnabled also
                // returns false on errors, so a failed query counts as inactive too.
                foreach (var networkType in typeList)
                {
                    if (!IsFirewallEnabled(networkType))
                    {
                        Logger.LogWarningEncrypted(g.bl(1062752370) + networkType +
                                                   g.bl(1062752283));

                        return false;
                    }
                }
                return true;
            }
            catch (Exception err)
            {
                Logger.LogInternOrEncryptedDebug(err.ToString());
                return false;
            }
        }

        #endregion

        #region public static AuthorizeApplication()

        public static bool AuthorizeApplication(NET_FW_PROFILE_TYPE_ profileType,
                                                string title,
                                                string applicationPath,
                                                NET_FW_SCOPE_ scope,
                                                NET_FW_IP_VERSION_ ipVersion)
        {
            // Registers an executable as allowed in the given profile through the older INetFwMgr
            // API. The object is fully configured and enabled before it is added, because adding
            // it to the profile's collection is what applies it.
            try
            {
                // Create the authorized application instance.
                var authorizedApplication = GetAuthorizedApplication();
                authorizedApplication.Name = title;
                authorizedApplication.ProcessImageFileName = applicationPath;
                authorizedApplication.Scope = scope;
                authorizedApplication.IpVersion = ipVersion;
                authorizedApplication.Enabled = true;

                if (_FWPolicy == null)
                {
                    _FWPolicy = GetFirewallPolicy();
                }

                // Add the application to the collection.
                _FWPolicy.LocalPolicy.GetProfileByType(profileType).AuthorizedApplications.Add(authorizedApplication);
            }
            catch (Exception err)
            {
                Logger.LogInternOrEncryptedDebug(err.ToString());
                _LastException = err;
                return false;
            }
            return true;
        }

        #endregion

        #region public static UnAuthorizeApplication()

        public static bool UnAuthorizeApplication(NET_FW_PROFILE_TYPE_ profileType, string applicationPath)
        {
            // Removal is keyed by the executable path, the same value AuthorizeApplication stored
            // in ProcessImageFileName.
            try
            {
                if (_FWPolicy == null)
                {
                    _FWPolicy = GetFirewallPolicy();
                }
                // Remove the application from the collection.
                _FWPolicy.LocalPolicy.GetProfileByType(profileType).AuthorizedApplications.Remove(applicationPath);
            }
            catch (Exception err)
            {
                Logger.LogInternOrEncryptedDebug(err.ToString());
                _LastException = err;
                return false;
            }
            return true;
        }

        #endregion

        #region public static AuthorizePort()

        public static bool AuthorizePort(NET_FW_PROFILE_TYPE_ profileType,
                                         string title,
                                         int portNo,
                                         NET_FW_SCOPE_ scope,
                                         NET_FW_IP_PROTOCOL_ protocol,
                                         NET_FW_IP_VERSION_ ipVersion)
        {
            // Opens the port for the whole profile through GloballyOpenPorts. The title is only a
            // display name; the entry is later identified by port number and protocol, as
            // UnAuthorizePort shows.
            try
            {
                // Create the open port instance.
                var openPort = GetOpenPort();
                openPort.Name = title;
                openPort.Port = portNo;
                openPort.Scope = scope;
                openPort.Protocol = protocol;
                openPort.IpVersion = ipVersion;
                openPort.Enabled = true;

                if (_FWPolicy == null)
                {
                    _FWPolicy = GetFirewallPolicy();
                }
                // Add the port to the collection.
                _FWPolicy.LocalPolicy.GetProfileByType(profileType).GloballyOpenPorts.Add(openPort);
            }
            catch (Exception err)
            {
                Logger.LogInternOrEncryptedDebug(err.ToString());
                _LastException = err;
                return false;
            }
            return true;
        }

        #endregion

        #region public static UnAuthorizePort()

        public static bool UnAuthorizePort(NET_FW_PROFILE_TYPE_ profileType, int portNo, NET_FW_IP_PROTOCOL_ protocol)
        {
            // Port number and protocol together select the entry, so a TCP and a UDP opening of
            // the same port must be removed separately.
            try
            {
                if (_FWPolicy == null)
                {
                    _FWPolicy = GetFirewallPolicy();
                }

                // Remove the port from the collection.
                _FWPolicy.LocalPolicy.GetProfileByType(profileType).GloballyOpenPorts.Remove(portNo, protocol);
            }
            catch (Exception err)
            {
                Logger.LogInternOrEncryptedDebug(err.ToString());
                _LastException = err;
                return false;
            }
            return true;
        }

        #endregion

        #region public static AddOrRenewCALTETIARules

        /// <summary>
        /// Inbound rules are installed first, whatever the connectivity; the outbound set then
        /// depends on whether the web service answers. Messages are appended in the order inbound,
        /// reachability, outbound, so msg collects the text of all three steps.
        /// </summary>
        public static bool AddCaltetiaRules(out string msg, string webServiceUrl)
        {
            msg = string.Empty;
            try
            {
                string msg1;
                var bInbound = AddCaltetiaRulesInboundRule(out msg1);
                msg += msg1;

                string msg3;
                // The reachability URL is the web service host name followed by whatever part of
                // webServiceUrl comes after the string returned by GetWebserviceUrlWithoutPort.
                // For a null URL the null-conditional Substring yields null, so only the host name
                // is passed.
                var bCaptiveOnline = WebserviceManagement.IsWebserviceReachable(
                    WebserviceManagement.GetHostnameOfWebservice(webServiceUrl) +
                    webServiceUrl?.Substring(WebserviceManagement.GetWebserviceUrlWithoutPort(webServiceUrl, out _).Length), out msg3, true, true);
                msg += msg3;
                var bOutbound = false;
                string msg2;
                // Online mode limits outbound traffic using the port from the URL and the web
                // service's IP range. Offline mode writes the same rule names without port limits.
                if (bCaptiveOnline)
                {
                    bOutbound = AddCaltetiaRulesOutboundOnlineMode(webServiceUrl, out msg2);
                }
                else
                {
                    bOutbound = AddCaltetiaRulesOutboundOfflineMode(out msg2);
                }
                msg += msg2;


                // Non-short-circuit AND; both values are already computed, so the result is true
                // only if the inbound and outbound steps both succeeded.
                return bInbound & bOutbound;
            }
            catch (Exception err)
            {
                Logger.LogExceptionEncrypted(err);
                return false;
            }
        }

        /// <summary>
        /// Installs two inbound blocking rules, TCP then UDP, both with no port restriction, so all
        /// remote ports from FSO_CALTETIA_REMOTE_ADDRESSES are covered. A failure of the first does
        /// not stop the second. Each failure appends its rule name to msg and makes the result
        /// false.
        /// </summary>
        private static bool AddCaltetiaRulesInboundRule(out string msg)
        {
            msg = string.Empty;
            var bRet = true; // assume success

            Logger.LogInfoEncrypted(g.bl(1062752292));

            try
            {
                // block incoming connections
                if (
                    !AddOrRenewRule(g.bl(1062752722), FSO_CALTETIA_INBOUND_DESCRIPTION, null,
                        FSO_CALTETIA_REMOTE_ADDRESSES, NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN,
                        NET_FW_ACTION_.NET_FW_ACTION_BLOCK, true))
                {
                    bRet = false;
                    msg += AddOrRenewCALTETIARulesError(g.bl(1062752722));
                }
                // same rule for UDP
                if (
                    !AddOrRenewRule(g.bl(1062752759), FSO_CALTETIA_INBOUND_DESCRIPTION, null,
                        FSO_CALTETIA_REMOTE_ADDRESSES, NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN,
                        NET_FW_ACTION_.NET_FW_ACTION_BLOCK, true, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP))
                {
                    bRet = false;
                    msg += AddOrRenewCALTETIARulesError(g.bl(1062752759));
                }

                if (bRet)
                {
                    Logger.LogInfoEncrypted(g.bl(1062752664));
                }
                else
                {
                    Logger.LogWarningEncrypted(g.bl(1062752583));
                }
            }
            catch (Exception err)
            {
                Logger.LogInternOrEncryptedDebug(err.ToString());
                return false;
            }
            return bRet;
        }

        /// <summary>
        /// Writes three outbound blocking rules in order: UDP on the range from GetUdpPortRange,
        /// TCP on the user port string derived from the cloud port, and TCP on the cloud port
        /// itself towards the web service's IP range. Each rule is attempted even if an earlier one
        /// failed. An exception ends the sequence early, but the closing log line still reports the
        /// overall result.
        /// </summary>
        public static bool AddCaltetiaRulesOutboundOnlineMode(string webServiceUrl, out string msg)
        {
            msg = string.Empty;
            var bRet = true; // assume sucessful

            try
            {
                Logger.LogInfoEncrypted(g.bl(1062752520));
                if (
                    !AddOrRenewRule(g.bl(1062752974), FSO_CALTETIA_OUTBOUND_DESCRIPTION, GetUdpPortRange(),
                        FSO_CALTETIA_REMOTE_ADDRESSES, NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT,
                        NET_FW_ACTION_.NET_FW_ACTION_BLOCK, true, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP))
                {
                    bRet = false;
                    msg += AddOrRenewCALTETIARulesError(g.bl(1062752974));
                }

                string portMsg;
                // Falls back to DEFAULT_PORT when the URL yields no usable port; for example, a
                // returned 0 becomes 443.
                var cloudPort = GetCloudConnectionPort(webServiceUrl, out portMsg);
                var customUserPort = Common.GetCaltetiaSecServiceConfigValue(Constants.ConfigKey.UserSpecificPort);
                // In internal mode a non-blank UserSpecificPort config value is used verbatim.
                // Otherwise the string is built around the cloud port's neighbours.
                // GetUserPortForCloudConnection repeats the same internal-mode check itself.
                var strFormattedCustomerPort = Logger.IsIntern && !string.IsNullOrWhiteSpace(customUserPort)
                                                  ? customUserPort
                                                  : GetUserPortForCloudConnection(cloudPort);

                if (
                    !AddOrRenewRule(g.bl(1062753006), FSO_CALTETIA_OUTBOUND_DESCRIPTION, strFormattedCustomerPort,
                        FSO_CALTETIA_REMOTE_ADDRESSES, NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT,
                        NET_FW_ACTION_.NET_FW_ACTION_BLOCK, true))
                {
                    bRet = false;
                    msg += AddOrRenewCALTETIARulesError(g.bl(1062753006));
                }

                // The third rule replaces the shared address set with the web service's IP range
                // and restricts the rule to the single cloud port, for example "443" when the URL
                // carries no port.
                var strCisDestIpRange = WebserviceManagement.GetIpRange(webServiceUrl);
                if (
                    !AddOrRenewRule(g.bl(1062753010), FSO_CALTETIA_OUTBOUND_DESCRIPTION, cloudPort.ToString(),
                        strCisDestIpRange,
                        NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT, NET_FW_ACTION_.NET_FW_ACTION_BLOCK, true)
                    )
                {
                    bRet = false;
                    msg += AddOrRenewCALTETIARulesError(g.bl(1062753010));
                }
            }
            catch (Exception err)
            {
                Logger.LogExceptionEncrypted(err);
                bRet = false;
            }
            if (bRet)
            {
                Logger.LogInfoEncrypted(g.bl(1062752913));
            }
            else
            {
                Logger.LogWarningEncrypted(
                    g.bl(1062752855));
            }
            return bRet;
        }

        /// <summary>
        /// Uses the same two TCP rule names as online mode, but with no ports and the shared
        /// address set, so switching modes replaces the online rules in place. The UDP rule comes
        /// last here instead of first.
        /// </summary>
        public static bool AddCaltetiaRulesOutboundOfflineMode(out string msg)
        {
            msg = string.Empty;
            var bRet = true; // assume sucessful

            try
            {
                Logger.LogInfoEncrypted(g.bl(1062752815));

                if (
                    !AddOrRenewRule(g.bl(1062753006), FSO_CALTETIA_OUTBOUND_DESCRIPTION, null, FSO_CALTETIA_REMOTE_ADDRESSES,
                        NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT, NET_FW_ACTION_.NET_FW_ACTION_BLOCK, true)
                    )
                {
                    bRet = false;
                    msg += AddOrRenewCALTETIARulesError(g.bl(1062753006));
                }

                if (
                    !AddOrRenewRule(g.bl(1062753010), FSO_CALTETIA_OUTBOUND_DESCRIPTION, null, FSO_CALTETIA_REMOTE_ADDRESSES
                        , NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT, NET_FW_ACTION_.NET_FW_ACTION_BLOCK, true))
                {
                    bRet = false;
                    msg += AddOrRenewCALTETIARulesError(g.bl(1062753010));
                }

                if (!AddOrRenewRule(g.bl(1062752974), FSO_CALTETIA_OUTBOUND_DESCRIPTION,
                    GetUdpPortRange(), FSO_CALTETIA_REMOTE_ADDRESSES, NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT,
                    NET_FW_ACTION_.NET_FW_ACTION_BLOCK, true, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP))
                {
                    bRet = false;
                    msg += AddOrRenewCALTETIARulesError(g.bl(1062752974));
                }
            }
            catch (Exception err)
            {
                Logger.LogExceptionEncrypted(err);
                bRet = false;
            }
            if (bRet)
            {
                Logger.LogInfoEncrypted(g.bl(1062753236));
            }
            else
            {
                Logger.LogWarningEncrypted(g.bl(1062753177));
            }

            return bRet;
        }

        /// <summary>
        ///     Return part of an error message
        /// </summary>
        /// <param name="str">rule name</param>
        /// <returns>msg part</returns>
        private static string AddOrRenewCALTETIARulesError(string str)
        {
            // Appends a fixed suffix to the rule name. Callers concatenate one such piece per
            // failed rule straight into msg.
            return str + g.bl(1062753104);
        }

        #endregion

        #region public static AddOrRenewRule(), GetUserPortForCloudConnection()

        #region public static AddOrRenewRule()

        /// <summary>
        ///     Add an windows firewall rule or rewrites them if the rule does exists.
        /// </summary>
        /// <param name="ruleName">Name of the windows firewall rule</param>
        /// <param name="description">description</param>
        /// <param name="ports">port numbers as string separated by comma</param>
        /// <param name="addresses">adress range as string separated by comma</param>
        /// <param name="Direction">Inbound or Outbound</param>
        /// <param name="Action">Allow Or Block connections</param>
        /// <param name="enabled">
        ///     <value>true</value>
        ///     to enable the rule immediately
        /// </param>
        /// <param name="protocol">IP protocol</param>
        /// <returns>true if sucessfull</returns>
        public static bool AddOrRenewRule(string ruleName, string description, string ports, string addresses,
                                          NET_FW_RULE_DIRECTION_ Direction,
                                          NET_FW_ACTION_ Action = NET_FW_ACTION_.NET_FW_ACTION_BLOCK,
                                          bool enabled = true,
                                          NET_FW_IP_PROTOCOL_ protocol =
                                              NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP)
        {
            try
            {
                // Deleting first means a repeated call replaces the rule, including any duplicates
                // of that name, rather than adding another copy. The result of DeleteRule is not
                // checked.
                DeleteRule(ruleName); // if an rule exist let it be replaced

                var rule =
                    (INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID(COM_FIREWALLRULE));

                rule.Name = ruleName;
                rule.Description = description;
                // Protocol is assigned before RemotePorts because a firewall rule accepts port
                // values only once its protocol is TCP or UDP. The default argument is TCP.
                rule.Protocol = (int)protocol;

                // Null or blank ports leave RemotePorts at its default, so the rule applies to
                // every remote port. The inbound rules and the offline outbound TCP rules depend
                // on this.
                if (!String.IsNullOrWhiteSpace(ports))
                {
                    rule.RemotePorts = ports;
                }

                rule.RemoteAddresses = addresses;
                rule.Action = Action;
                rule.Direction = Direction;
                rule.Enabled = enabled;
                // All rules written here share one Grouping value.
                rule.Grouping = g.bl(1062753149);

                // Add goes through a freshly created INetFwPolicy2 rules collection, and the lock
                // is taken on that collection object.
                var fwPolicy2 = GetFirewallPolicy2();
                lock (fwPolicy2)
                {
                    fwPolicy2.Add(rule);
                }

                return true;
            }
            catch (Exception err)
            {
                // Any failure is logged and reported as false. Because DeleteRule has already run,
                // a failure here leaves no rule of that name.
                Logger.LogInternOrEncryptedDebug(err.ToString());
                return false;
            }
        }

        #endregion

        #region public static EnableOrDisableCaltetiaRules()

        /// <summary>
        ///     Enables or disables the firewall rules for all CALTETIA Outbound rules
        /// </summary>
        /// <param name="enable">
        ///     true to enable the rule
        ///     false to disable the rule.
        /// </param>
        public static bool EnableOrDisableCaltetiaOutboundRules(bool enable)
        {
            try
            {
                // All CALTETIA outbound rules in one list
                var outboundFireWallRuleList = new List<string>
                                                   {g.bl(1062753006), g.bl(1062753010), g.bl(1062752974)};

                var allSuccess = true;

                foreach (var outboundFireWallRuleName in outboundFireWallRuleList)
                {
                    // &= keeps iterating after a failure, so every rule is attempted and the
                    // result is true only if all of them succeed. A rule that does not exist
                    // counts as success in SetRuleActiv.
                    allSuccess &= SetRuleActiv(outboundFireWallRuleName, enable);
                }

                return allSuccess;
            }
            catch (Exception err)
            {
                Logger.LogInternOrEncryptedDebug(err.ToString());
                return false;
            }
        }

        #endregion

        #region public static SetRuleActiv()

        /// <summary>
        ///     sets "state" of the rule
        /// </summary>
        /// <param name="name">rule name</param>
        /// <param name="active">the new state</param>
        /// <returns>true if no error occoured</returns>
        public static bool SetRuleActiv(string name, bool active)
        {
            try
            {
                // A missing rule is not an error: GetRuleByName returns null and the method still
                // returns true. Lookup errors also produce null there, so they return true as
                // well.
                var rule = GetRuleByName(name);
                if (rule != null)
                {
                    // Enabled is set on the live rule object taken from the policy, which changes
                    // the firewall without removing and re-adding the rule.
                    lock (rule)
                        rule.Enabled = active;
                }

                return true;
            }
            catch (Exception err)
            {
                Logger.LogInternOrEncryptedDebug(err.ToString());
                return false;
            }
        }

        #endregion

        #region private static GetRuleByName()

        private static INetFwRule GetRuleByName(string strName)
        {
            try
            {
                var FWRules = GetFirewallPolicy2();
                lock (FWRules)
                {
                    // Returns the first rule whose name matches exactly, using a case-sensitive
                    // string comparison; OfType skips entries that do not cast to INetFwRule.
                    // Exceptions during enumeration give null, which callers treat as not found.
                    return
                        FWRules.OfType<INetFwRule>()
                               .Where(rule => rule.Name == strName)
                               .FirstOrDefault();
                }
            }
            catch (Exception err)
            {
                Logger.LogInternOrEncryptedDebug(err.ToString());
                return null;
            }
        }

        #endregion

        #region private static GetFirewallPolicy2()

        /// <summary>
        ///     Get the firewall rules.
        /// </summary>
        /// <returns></returns>
        private static INetFwRules GetFirewallPolicy2()
        {
            // Each call creates a new INetFwPolicy2 instance and returns its Rules, so no
            // collection object is shared between calls. The false argument makes an unknown
            // ProgID return null from GetTypeFromProgID instead of throwing.
            INetFwPolicy2 netFwPolicy2 =
                (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID(COM_FIREWALLPOLICY, false));

            lock (netFwPolicy2)
            {
                return netFwPolicy2.Rules;
            }
        }


        #endregion

        #region public static DeleteRule()

        /// <summary>
        ///     Delete a windows firewall rule or description by name
        /// </summary>
        /// <param name="RuleName">rule name</param>
        /// <returns></returns>
        public static bool DeleteRule(string RuleName)
        {
            try
            {
                // Several rules can share a name, so the lookup is repeated after each Remove. The
                // loop ends when no rule of that name is found, or when a lookup error makes
                // GetRuleByName return null.
                while (GetRuleByName(RuleName) != null)
                {
                    var FWRules = GetFirewallPolicy2();
                    lock (FWRules)
                    {
                        FWRules.Remove(RuleName);
                    }
                }
                return true;
            }
            catch (Exception err)
            {
                Logger.LogInternOrEncryptedDebug(err.ToString());
                return false;
            }
        }

        #endregion

        /// <summary>
        ///     Test if the rule exists, is enabled and blocks connections.
        /// </summary>
        /// <param name="ruleName"></param>
        /// <returns></returns>
        public static bool IsRuleInFirewall(string ruleName)
        {
            // Only the first rule with the given name decides the result: it counts only if it is
            // enabled and blocking, and an absent name returns false. Unlike the other lookups,
            // exceptions here reach the caller.
            var fwRules = GetFirewallPolicy2();
            lock (fwRules)
            {
                foreach (INetFwRule rule in fwRules)
                {
                    if (rule.Name == ruleName)
                    {
                        return rule.Enabled && rule.Action == NET_FW_ACTION_.NET_FW_ACTION_BLOCK;
                    }
                }
                return false;
            }
        }

        #region GetUserPortForCloudConnection

        #region private static GetUdpPortRange()

        /// <summary>
        /// Chooses the UDP port string from two config flags: both set gives the ALL range,
        /// whitelist alone the 14 range, blacklist alone the 8 range, neither the standard one.
        /// </summary>
        private static string GetUdpPortRange()
        {
            var customUdpPort =
                Common.GetCaltetiaSecServiceConfigValue(Constants.ConfigKey.UserSpecificUdpPort);

            var doCheckWhitelist = getConfigBoolValue(Constants.ConfigKey.CheckUserSpecificPortWhitelist);
            var doCheckBlacklist = getConfigBoolValue(Constants.ConfigKey.CheckUserSpecificPortBlacklist);

            string strFormattedValue;
            // getConfigBoolValue returns true for the whitelist key without reading configuration,
            // so only the first two branches are reached: ALL when the blacklist flag is true,
            // otherwise the 14 range.
            if (doCheckBlacklist & doCheckWhitelist)
            {
                strFormattedValue = FSO_CALTETIA_IP_RANGE_ALL;
            }
            else if (doCheckWhitelist)
            {
                strFormattedValue = FSO_CALTETIA_IP_RANGE_14;
            }
            else if (doCheckBlacklist)
            {
                strFormattedValue = FSO_CALTETIA_IP_RANGE_8;
            }
            else
            {
                strFormattedValue = FSO_CALTETIA_IP_RANGE_STANDARD;
            }

            // The internal-mode override wins only when the UserSpecificUdpPort config value is
            // non-blank; otherwise the computed range is returned.
            if (!Logger.IsIntern || string.IsNullOrWhiteSpace(customUdpPort))
            {
                return strFormattedValue;
            }
            return customUdpPort;
        }

        #endregion

        #region private static GetCloudConnectionPort()

        private static int GetCloudConnectionPort(string webServiceUrl, out string msg)
        {
            msg = string.Empty;
            Logger.LogInfoEncrypted(g.bl(1062753137));

            var port = WebserviceManagement.GetPortFromWebserviceUrl(webServiceUrl);
            // The values -1 and 0 differ only in the message text, and any value of 0 or below is
            // replaced by DEFAULT_PORT. For example, 0 produces the 0-specific text plus the
            // fallback text naming 443, while a negative value other than -1 gets only the
            // fallback text.
            if (port <= 0)
            {
                if (port == -1)
                {
                    msg += g.bl(1062753498);
                }
                else if (port == 0)
                {
                    msg += g.bl(1062753064);
                }

                msg += g.bl(1062753412) + DEFAULT_PORT + g.bl(1062753445);
                port = DEFAULT_PORT;
            }

            // Logs the fallback message when one was built, otherwise a line naming the port found
            // in the URL. The same msg also reaches the caller through the out parameter.
            Logger.LogInfoEncrypted(!string.IsNullOrWhiteSpace(msg)
                                        ? msg
                                        : g.bl(1062753459) + port + g.bl(1062753347));
            return port;
        }

        #endregion

        #region private static GetUserPortForCloudConnection()

        /// <summary>
        /// Builds the TCP port string around the cloud port p from ports[0] = p - 1 and ports[1] =
        /// p + 1, joined with Constants.MinPort, Constants.MaxPort and separator values. For
        /// example, p = 443 gives 442 and 444.
        /// </summary>
        private static string GetUserPortForCloudConnection(int iStandardPort)
        {
            var strFormattedValue = string.Empty;

            var customUserPort =
                Common.GetCaltetiaSecServiceConfigValue(Constants.ConfigKey.UserSpecificPort);
            if (Logger.IsIntern && !string.IsNullOrWhiteSpace(customUserPort))
            {
                return customUserPort;
            }

            var ports = new[] { iStandardPort - 1, iStandardPort + 1 };

            // With the blacklist flag set, the layout depends on where 53 falls relative to p - 1
            // and p + 1. For p = 53 the layout matches the non-blacklist case. For p = 54,
            // ports[0] equals 53 and the lower value is widened to 52. For p = 52, ports[1] equals
            // 53 and the upper value becomes 54.
            if (getConfigBoolValue(Constants.ConfigKey.CheckUserSpecificPortBlacklist))
            {
                if (FSO_CALTETIA_REMOTE_PORT_UDP == iStandardPort)
                {
                    strFormattedValue = BrilaVia.Constants.MinPort + g.bl(1062753387)
                                        + ports[0] + g.bl(1062755695)
                                        + ports[1] + g.bl(1062753387) + BrilaVia.Constants.MaxPort;
                }
                else if (FSO_CALTETIA_REMOTE_PORT_UDP == ports[0])
                {
                    strFormattedValue = BrilaVia.Constants.MinPort + g.bl(1062753387)
                                        + (ports[0] - 1) + g.bl(1062755695)
                                        + ports[1] + g.bl(1062753387) + BrilaVia.Constants.MaxPort;
                }
                else if (FSO_CALTETIA_REMOTE_PORT_UDP == ports[1])
                {
                    strFormattedValue = BrilaVia.Constants.MinPort + g.bl(1062753387)
                                        + ports[0] + g.bl(1062755695)
                                        + (ports[1] + 1) + g.bl(1062753387) + BrilaVia.Constants.MaxPort;
                }
                else if (FSO_CALTETIA_REMOTE_PORT_UDP < ports[0])
                {
                    // This branch covers p of 55 or more, for example 443, and puts a different
                    // separator value after MinPort. The else branch covers p of 51 or less and
                    // puts that separator before MaxPort instead.
                    strFormattedValue = BrilaVia.Constants.MinPort + g.bl(1062753379)
                                        + ports[0] + g.bl(1062755695)
                                        + ports[1] + g.bl(1062753387) + BrilaVia.Constants.MaxPort;
                }
                else
                {
                    strFormattedValue = BrilaVia.Constants.MinPort + g.bl(1062753387)
                                        + ports[0] + g.bl(1062755695)
                                        + ports[1] + g.bl(1062753379) + BrilaVia.Constants.MaxPort;
                }
            }
            else
            {
                // Without the blacklist flag the layout is the same for every p.
                strFormattedValue = BrilaVia.Constants.MinPort + g.bl(1062753387) 
                                    + ports[0] + g.bl(1062755695) 
                                    + ports[1] + g.bl(1062753387) + BrilaVia.Constants.MaxPort;
            }

            return strFormattedValue;
        }

        private static bool getConfigBoolValue(BrilaVia.Constants.ConfigKey fwConfigurationKey)
        {
            // The whitelist key returns true without reading configuration; GetUdpPortRange and
            // its range choice depend on this.
            if (fwConfigurationKey == Constants.ConfigKey.CheckUserSpecificPortWhitelist)
            {
                return true;
            }

            // Other keys are read from the service config and passed through
            // CaltetiaCryptography.DecryptFromString before parsing.
            var configValue = Common.GetConfigValue(Common.GetCaltetiaSecServiceConfig(),
                fwConfigurationKey);

            configValue = CaltetiaCryptography.DecryptFromString(configValue);

            bool decodedValue;
            // bool.TryParse accepts "true" or "false" in any letter case. A blank or unparseable
            // value yields false, so a missing flag reads as off.
            if (!string.IsNullOrWhiteSpace(configValue) && bool.TryParse(configValue, out decodedValue))
            {
                return decodedValue;
            }
            return false;
        }

        #endregion

        #endregion

        #endregion
    }
}
