/*
 * Works out the host, port and address of a webservice from its URL, checks that it answers HTTP
 * GET requests, and describes the IPv4 address ranges that leave out the webservice's own address.
 * GetIpRange ties these together: it strips the port, checks reachability using the host name plus
 * the original port part, resolves the name to its first IPv4 address, and returns the ranges on
 * either side of it. IsWebserviceReachable stores its latest outcome in the static
 * WebserviceReached property, taking its retry count and delay from the service config with
 * defaults as fallback.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using BrilaVia;

namespace SecurityManagement
{
    public static class WebserviceManagement
    {
        /// <summary>
        /// Shared static state holding the result of the most recent IsWebserviceReachable call;
        /// false until one has run.
        /// </summary>
        public static bool WebserviceReached { get; private set; }

        private static void SetWebserviceReachStatus(bool webserviceReached)
        {
            WebserviceReached = webserviceReached;
        }

        /// <summary>
        /// turns an url up to a format like this: http(s)://(sub).domain.ending
        /// </summary>
        public static string GetWebserviceUrlWithoutPort(string url, out string msg)
        {
            msg = string.Empty;

            try
            {
                // Cuts at the last port divider, so only the text after it is removed; blank, null
                // or divider-free input comes back unchanged. An exception gives an empty string
                // plus a message in msg.
                if (!string.IsNullOrWhiteSpace(url) && url.Contains(Constants.PortDivider))
                {
                    //Gets the webservice url without port, div it from the beginning   
                    var webserviceWithoutPort = url.Substring(0, url.LastIndexOf(Constants.PortDivider));
                    return webserviceWithoutPort;
                }
                else
                {
                    return url;
                }
            }
            catch (Exception ex)
            {
                Logger.LogInternOrEncryptedDebug(ex.ToString());
                msg += "Could not extract the webservice hostname. Please check the file!";
                return string.Empty;
            }
        }

        public static int GetPortFromWebserviceUrl(string url)
        {
            // 0 means no port was found or it was not a number; -1 means an exception occurred.
            int port = 0;
            try
            {
                if (!string.IsNullOrWhiteSpace(url) && url.Contains(Constants.PortDivider))
                {
                    // The port is taken after the last ':' character while the presence check uses
                    // Constants.PortDivider; a remainder that is not a plain number, such as
                    // "8080/api", leaves the port at 0.
                    string portString = url.Substring(url.LastIndexOf(':') + 1).Trim();
                    if (!int.TryParse(portString, out port))
                    {
                        port = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogExceptionEncrypted(ex);
                port = -1;
            }
            return port;
        }

        public static string GetHostnameOfWebservice(string webservice)
        {
            string hostname;

            string webserviceUrlWithoutPort = GetWebserviceUrlWithoutPort(webservice, out string msg);

            try
            {
                Logger.LogInfoEncrypted("GetWebserviceHostname");
                // Only a literal IP is resolved: reverse DNS gives its host name, which is cut to
                // its first dot-separated label; any other input is returned as given.
                if (IPAddress.TryParse(webserviceUrlWithoutPort, out IPAddress serviceIP))
                {
                    hostname = Dns.GetHostEntry(serviceIP).HostName;
                    if (hostname.Contains(Constants.PointDivider))
                        hostname = hostname.Split('.')[0];
                }
                else
                {
                    hostname = webserviceUrlWithoutPort;
                }

                Logger.LogInfoEncrypted("Webservice Hostname: " + hostname + ".");
                return hostname;
            }
            catch (Exception ex)
            {
                Logger.LogInternOrEncryptedDebug(ex.ToString());
                Logger.LogDebug(ex.Message);
                if (!string.IsNullOrWhiteSpace(msg))
                {
                    Logger.LogDebug(msg);
                }
                Logger.LogWarning("Could not find a webservice at this address. Please check the file!");
                // Returns null when the lookup throws, for example when the reverse lookup fails.
                return null;
            }
        }

        private static string GetIpFromHostname(string hostname)
        {
            string ip = string.Empty;
            Logger.LogInfoEncrypted("get IP from hostname");
            try
            {
                // Takes the first IPv4 address of the resolved host; when there is none or
                // resolution fails, the exception is caught and null is returned.
                ip = Dns.GetHostEntry(hostname).AddressList.Where(x => x.AddressFamily.Equals(AddressFamily.InterNetwork)).FirstOrDefault().ToString();
                Logger.LogInfoEncrypted("IP Adress of Webservice: " + ip + " ... done");
                return ip;

            }
            catch (Exception exception)
            {
                Logger.LogExceptionEncrypted(exception);
                Logger.LogDebug("aimed hostname/IP: " + hostname);
                return null;
            }
        }

        private static string GetNextIP(string addr, bool next)
        {
            uint lastIp = BitConverter.ToUInt32(IPAddress.Parse(addr).GetAddressBytes().Reverse().ToArray(), 0);
            byte[] nextIp;

            if (next)
            {
                nextIp = BitConverter.GetBytes(lastIp + 1);
            }
            else
            {
                nextIp = BitConverter.GetBytes(lastIp - 1);
            }

            return string.Join(Constants.PointDivider, nextIp.Reverse());
        }

        public static string GetIpRange(string webserviceUrl)
        {
            string msg = string.Empty;
            string lowerIP;
            string allowedIP = string.Empty;
            bool errorOccurred = false;

            try
            {
                Logger.LogInfoEncrypted("GetIpRange");
                if (string.IsNullOrWhiteSpace(webserviceUrl))
                {
                    msg = "Webservice information not found.";
                    throw new Exception(msg);
                }

                string webserviceWithoutPort = GetWebserviceUrlWithoutPort(webserviceUrl, out msg);

                if (string.IsNullOrWhiteSpace(webserviceWithoutPort))
                {
                    msg = "Webservica address could not be determined.";
                    throw new Exception(msg);
                }

                // the webservice's host name with the port part of its url, if any
                if (!IsWebserviceReachable(GetHostnameOfWebservice(webserviceWithoutPort) + webserviceUrl.Substring(webserviceWithoutPort.Length), out msg))
                {
                    msg = "The webservice could not be reached.";
                    throw new Exception(msg);
                }

                lowerIP = GetIpFromHostname(webserviceWithoutPort);
                if (string.IsNullOrWhiteSpace(lowerIP))
                {
                    msg = "webservice-IP could not be determined.";
                    throw new Exception(msg);
                }

                string ipMinusOne = GetNextIP(lowerIP, false);
                string ipPlusOne = GetNextIP(lowerIP, true);

                switch (lowerIP)
                {
                    case "255.255.255.255":
                        allowedIP = "0.0.0.0 - " + ipMinusOne;
                        break;

                    case "0.0.0.0":
                        allowedIP = ipPlusOne + " - 255.255.255.255";
                        break;

                    default:
                        allowedIP = "0.0.0.0 - " + ipMinusOne + " and " + ipPlusOne + " - 255.255.255.255";
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.LogExceptionEncrypted(ex);
                Logger.LogWarning(ex.Message);
                msg = "ERROR - " + ex.Message;
                errorOccurred = true;
            }
            finally
            {
                // Every failure path throws into the catch, so this block replaces the result with
                // a fixed error text; callers always get a string, never null.
                if (errorOccurred)
                {
                    msg += Environment.NewLine;
                    Logger.LogWarningEncrypted(msg);
                    allowedIP = "Error while getting allowed IP range. Please check the file!";
                }
                else
                {
                    Logger.LogInfoEncrypted("Get ip adress range successfull.");
                }
            }

            return allowedIP;
        }

        public static bool IsWebserviceReachable(string hostname, out string msg, bool logInfo = true, bool useConfigValues = true)
        {
            msg = string.Empty;
            // Always probes over plain http on the given host, which may include a port; with
            // default arguments the retry count and delay come from config.
            string address = string.Format("http://{0}", hostname);
            bool isReachable = false;
            int retrycount = Common.DefaultWSReachRetry;
            int delay = Common.DefaultWSReachDelay;

            if (useConfigValues)
            {
                retrycount = GetWebserviceIntConfigValue(Constants.ConfigKey.WebserviceReachRetry);
                delay = GetWebserviceIntConfigValue(Constants.ConfigKey.WebserviceReachDelay);
            }

            if (logInfo)
            {
                Logger.LogInfoEncrypted("Check if webservice is reachable");
            }

            int attempt = 0;
            // A do-while loop, so at least one request is sent even if the retry count is 0 or
            // negative. The delay is in seconds and is slept only after a request throws,
            // including the last attempt.
            do
            {
                try
                {
                    Logger.LogInfoEncrypted($"Attempt #{attempt + 1} to ping webservice");

                    var request = (HttpWebRequest)WebRequest.Create(address);
                    // Each attempt waits at most 4000 ms for a response.
                    request.Timeout = 4000;
                    request.Method = "GET";

                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        // Only status 200 counts; a response that does not throw but is not 200
                        // ends the attempt without the delay. The body is read to the end before
                        // the response is disposed.
                        isReachable = response.StatusCode == HttpStatusCode.OK;

                        using (var sr = new System.IO.StreamReader(response.GetResponseStream()))
                        {
                            sr.ReadToEnd();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogInternOrEncryptedDebug(ex.ToString());
                    msg = "ERROR - Could not connect to webservice '" + hostname + "'. Reason: " + ex.Message;
                    isReachable = false;
                    Logger.LogInfoEncrypted(string.Format("Delay {0} seconds ...", delay));
                    Thread.Sleep(delay * 1000);
                }
                finally
                {
                    attempt++;
                }
            } while (!isReachable && attempt < retrycount);

            if (!isReachable)
            {
                Logger.LogWarning("The webservice could not be reached.");
                Logger.LogDebug(msg);
            }
            else
            {
                if (logInfo)
                {
                    Logger.LogInfoEncrypted("webservice is reachable");
                }
                // On success any message left by earlier failed attempts is cleared.
                msg = string.Empty;
            }
            SetWebserviceReachStatus(isReachable);
            return WebserviceReached;
        }

        private static int GetWebserviceIntConfigValue(Constants.ConfigKey intKey)
        {
            string stringValue = string.Empty;
            try
            {
                stringValue = Common.GetConfigValue(Common.GetCaltetiaSecServiceConfig(null), intKey);
            }
            catch (Exception ex)
            {
                Logger.LogWarningEncrypted("Could not access retry wscount config value.");
                Logger.LogExceptionEncrypted(ex);
            }

            // A missing, unreadable or non-numeric value falls back to the default of the matching
            // key, and to 1 for any other key.
            if (int.TryParse(stringValue, out int value))
            {
                return value;
            }
            else
            {
                switch (intKey)
                {
                    case Constants.ConfigKey.WebserviceReachRetry:
                        return Common.DefaultWSReachRetry;

                    case Constants.ConfigKey.WebserviceReachDelay:
                        return Common.DefaultWSReachDelay;

                    default:
                        return 1;
                }
            }
        }
    }
}
