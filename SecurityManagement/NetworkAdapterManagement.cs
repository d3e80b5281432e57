/*
 * Disables and re-enables the IPv6 binding (component ms_tcpip6) of network adapters through
 * PowerShell commands. The names of the adapters it disables are kept in the service config under
 * the DisabledAdapters key so they can be restored later. DisableIpv6NetworkAdapters first
 * restores any adapters already listed there. It then lists the adapters currently bound to IPv6,
 * stores their names, disables the binding on each in one batched invocation, and checks that none
 * remain. EnableIpv6NetworkAdapters reads the stored names back, enables each adapter it can find,
 * and clears the stored list once enough adapters are active again. Getting, disabling and
 * enabling each repeat themselves once after a short pause when PowerShell reports errors.
 */
using BrilaVia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Threading;

namespace SecurityManagement
{
    public static class NetworkAdapterManagement
    {
        /// <summary>
        /// Gets a list with the name of all active IPv6 network adapters.
        /// </summary>
        /// <returns>List with name of each IPv6 network adapter, which is active (enabled/ not disabled)</returns>
        public static List<string> GetActiveIpv6NetworkAdapters(bool retry = false)
        {
            // Stays empty when the command throws, so a failed lookup looks the same to callers as
            // having no IPv6-bound adapters; DisableIpv6NetworkAdapters treats a count of zero as
            // success.
            List<string> activeAdapters = new List<string>();

            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    // Queries adapter bindings for the IPv6 component with PassThru so objects
                    // come back in the results; each result is expected to carry a Name property.
                    _ = ps.AddCommand(Constants.PowerShellScript.GetNetAdaptersScript).AddParameter(Constants.PowerShellScript.ComponentIDParameter, "ms_tcpip6").AddParameter(Constants.PowerShellScript.PassThruParameter);

                    var results = ps.Invoke();
                    // On the first error the whole lookup is repeated once after 500 ms through
                    // the retry flag; on the second, the first error is logged and whatever
                    // results did come back are still read below.
                    if (ps.HadErrors)
                    {
                        if (!retry)
                        {
                            Thread.Sleep(500);
                            return GetActiveIpv6NetworkAdapters(true);
                        }
                        Logger.LogWarning("Error while getting the adapters.");
                        Logger.LogWarningEncrypted(ps.Streams.Error.ElementAt(0).Exception.ToString());
                    }

                    // Null results are skipped, the Name property is matched case-insensitively,
                    // and blank names are dropped.
                    foreach (var powerShellObject in results.Where(x => x != null))
                    {
                        string value = powerShellObject.Properties.Where(x => x.Name.Equals("Name", StringComparison.OrdinalIgnoreCase)).Select(x => x.Value).FirstOrDefault().ToString();
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            activeAdapters.Add(value);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogExceptionEncrypted(e);
                Logger.LogWarning("Error while getting the adapters.");
            }

            return activeAdapters;
        }

        /// <summary>
        /// Disables all active network adapters using IPv6 addresses == disables IPv6 on all active network adapters
        /// </summary>
        /// <returns>true - if successful, false - otherwise</returns>
        public static bool DisableIpv6NetworkAdapters(bool retry = false, List<string> retryAdapters = null)
        {
            try
            {
                Logger.LogInfoEncrypted("Disabling IPv6 network adapters..");

                // Before a fresh disable, adapters recorded by an earlier run are enabled first so
                // the stored list is rebuilt from all adapters; a retry skips this step because
                // the list was just written.
                if (!retry && ReadAdaptersStoredInConfig().IsNotNullOrEmptyList())
                {
                    Logger.LogInfoEncrypted("Enabling adapters in config file first..\n");
                    EnableIpv6NetworkAdapters(out _);
                }

                // A retry reuses the list from the first attempt instead of querying again, since
                // after a partial disable some adapters would no longer show as active and would
                // drop out of the stored list.
                List<string> activeAdapters = retry && retryAdapters != null ? retryAdapters : GetActiveIpv6NetworkAdapters();

                if (activeAdapters.Count() == 0)
                {
                    Logger.LogInfoEncrypted("There were no ipv6 adapters present.");
                    return true;
                }

                // The names are written to config before anything is disabled, so a later enable
                // knows which adapters to restore; if the write or the read-back check fails,
                // nothing is disabled.
                if (ManageStoredNetworkAdapters(current: activeAdapters))
                {
                    using (PowerShell ps = PowerShell.Create())
                    {
                        var script = Constants.PowerShellScript.DisableNetAdapterBindingScript;

                        foreach (string networkAdapter in activeAdapters)
                        {
                            if (!string.IsNullOrWhiteSpace(networkAdapter))
                            {
                                // AddStatement makes each adapter its own statement, so all of
                                // them run in the single Invoke below; blank names are left out,
                                // and if none remain nothing is invoked.
                                _ = ps.AddCommand(script).AddParameter(Constants.PowerShellScript.NameParameter, networkAdapter).AddParameter(Constants.PowerShellScript.ComponentIDParameter, "ms_tcpip6").AddParameter(Constants.PowerShellScript.PassThruParameter).AddStatement();
                            }
                        }

                        if (ps.Commands.Commands.Any())
                        {
                            _ = ps.Invoke();
                            // Any error repeats the whole disable once after one second with the
                            // same adapter list; a second failure logs the first error and returns
                            // false.
                            if (ps.HadErrors)
                            {
                                if (!retry)
                                {
                                    Thread.Sleep(1000);
                                    return DisableIpv6NetworkAdapters(true, activeAdapters);
                                }
                                Logger.LogWarning("Error while disabling IPv6 adapters:");
                                Logger.LogWarningEncrypted(ps.Streams.Error.ElementAt(0).Exception.ToString());
                                return false;
                            }
                        }
                    }
                    // Success is judged by querying again: only when no IPv6-bound adapter remains
                    // does this return true, otherwise control falls through to false.
                    if (GetActiveIpv6NetworkAdapters().Count == 0)
                    {
                        Logger.LogInfoEncrypted("Successfully disabled all IPv6 adapters.");
                        return true;
                    }
                }
                else
                {
                    Logger.LogWarning("The stored connections could not be cleared during disablement. Enabling adapters in config file..");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.LogExceptionEncrypted(ex);
                Logger.LogWarning("Error while disabling IPv6 adapters. Enabling adapters in config file..");
            }

            return false;
        }

        /// <summary>
        /// Enables all network adapters that were disabled by the ppcsec service.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns>true - if successful, false - otherwise</returns>
        public static bool EnableIpv6NetworkAdapters(out string msg, bool retry = false)
        {
            // msg collects user-facing error lines; a retry reassigns it from the start, so only
            // the last pass's messages reach the caller.
            msg = string.Empty;

            Logger.LogInfoEncrypted("Enabling any disabled network adapters..");

            try
            {
                bool hadErrors = false;
                int attemptedAdapters = 0;

                // read adapters from config
                List<string> adaptersToEnable = ReadAdaptersStoredInConfig();
                // Expected number of adapters that should end up active; it drops for every stored
                // name that is blank or can no longer be found, e.g. stored A;B;C with C missing
                // gives 2.
                int numberOfAdaptersToEnable = adaptersToEnable.Count();
                if (numberOfAdaptersToEnable == 0)
                {
                    Logger.LogInfoEncrypted("No adapters to enable.");
                    return true;
                }

                foreach (string networkAdapter in adaptersToEnable)
                {
                    // Missing adapters are skipped rather than counted as errors, so an adapter
                    // that no longer exists does not block clearing the stored list.
                    if (string.IsNullOrWhiteSpace(networkAdapter) || !CheckIpv6NetworkAdapters(networkAdapter))
                    {
                        numberOfAdaptersToEnable--;
                        continue;
                    }

                    // Each adapter gets its own PowerShell instance and invocation, so one failure
                    // does not stop the others, and its first error is logged next to that
                    // adapter's name, encrypted.
                    using (PowerShell powerShell = PowerShell.Create())
                    {
                        _ = powerShell.AddCommand(Constants.PowerShellScript.EnableNetAdapterBindingScript).AddParameter(Constants.PowerShellScript.NameParameter, networkAdapter).AddParameter(Constants.PowerShellScript.ComponentIDParameter, "ms_tcpip6").AddParameter(Constants.PowerShellScript.PassThruParameter).AddStatement();
                        attemptedAdapters++;
                        _ = powerShell.Invoke();
                        if (powerShell.HadErrors)
                        {
                            hadErrors = true;
                            msg += "ERROR - COULD NOT ENABLE ADAPTER." + Environment.NewLine;
                            var encNA = CaltetiaCryptography.EncryptToString("ERROR while trying to re-enable the adapter " + networkAdapter);
                            Logger.LogWarning("Error while enabling adapter: " + encNA);
                            Logger.LogWarningEncrypted(powerShell.Streams.Error.ElementAt(0).Exception.ToString());
                        }
                    }
                }

                // Any error triggers one full second pass after one second; that pass re-reads the
                // config and tries every stored adapter again.
                if (hadErrors && !retry)
                {
                    Thread.Sleep(1000);
                    return EnableIpv6NetworkAdapters(out msg, true);
                }
                else if (!hadErrors && ((attemptedAdapters == 0 && numberOfAdaptersToEnable == 0) || GetActiveIpv6NetworkAdapters().Count() >= numberOfAdaptersToEnable))
                {
                    // Success needs no errors and either nothing expected or at least as many
                    // active IPv6 adapters as expected, e.g. expected 2 with 3 active passes. The
                    // stored list is then cleared by writing an empty list, and the result of that
                    // write is not checked.
                    ManageStoredNetworkAdapters(new List<string>());
                    Logger.LogInfoEncrypted("Successfully enabled all disabled adapters.");
                    return true;
                }
                else
                {
                    msg += "ERROR - Not all disabled network adapters could be enabled!";
                    Logger.LogWarning("ERROR - Not all disabled network adapters could be enabled!");

                    // Additional logs for debugging:
                    Logger.LogWarningEncrypted($"RetryFlag: {attemptedAdapters}, numberOfAdaptersToEnable: {numberOfAdaptersToEnable}, numberOfActiveIpv6Adapters: {GetActiveIpv6NetworkAdapters().Count()}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogExceptionEncrypted(ex);
                msg += "ERROR - Not all disabled network adapters could be enabled!";
                Logger.LogWarning("ERROR - Not all disabled network adapters could be enabled!");
            }

            return false;
        }

        public static bool ReDisableIpv6NetworkAdapters()
        {
            try
            {
                // Enable runs first and disable only if enable succeeded, so the adapters are
                // restored before the stored list is rebuilt from the current bindings.
                return EnableIpv6NetworkAdapters(out _) && DisableIpv6NetworkAdapters();
            }
            catch (Exception ex)
            {
                Logger.LogExceptionEncrypted(ex);
            }
            return false;
        }
        #region private methods

        /// <summary>
        /// Checks if the given IPv6 network adapter can be found.
        /// </summary>
        /// <returns>true - if the adapter was found without errors, false - otherwise</returns>
        private static bool CheckIpv6NetworkAdapters(string adapter)
        {
            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    _ = ps.AddCommand(Constants.PowerShellScript.GetNetAdaptersScript).AddParameter(Constants.PowerShellScript.ComponentIDParameter, "ms_tcpip6").AddParameter(Constants.PowerShellScript.NameParameter, adapter).AddParameter(Constants.PowerShellScript.PassThruParameter);
                    _ = ps.Invoke();
                    return !ps.HadErrors;
                }
            }
            catch (Exception ex)
            {
                Logger.LogExceptionEncrypted(ex);
            }
            return false;
        }

        private static List<string> ReadAdaptersStoredInConfig()
        {
            try
            {
                // The config value is a semicolon-separated list of names; empty and whitespace
                // entries are dropped, so "A;;B;" gives [A, B].
                string[] allStoredAdapters = Common.GetCaltetiaSecServiceConfigValue(Constants.ConfigKey.DisabledAdapters).Split(';');
                List<string> listOfStoredAdapters = new List<string>();

                if (allStoredAdapters.IsNotNullOrEmptyList())
                {
                    foreach (string adapter in allStoredAdapters)
                    {
                        if (!string.IsNullOrWhiteSpace(adapter)) { listOfStoredAdapters.Add(adapter); }
                    }

                    return listOfStoredAdapters;
                }
                else
                {
                    return new List<string>();
                }
            }
            catch (Exception ex)
            {
                Logger.LogExceptionEncrypted(ex);
                Logger.LogWarning("An error occurred when trying to access the network adapters in the config: " + ex.Message);
                // A failure to read the config returns null, unlike an empty config value, which
                // gives an empty list.
                return null;
            }
        }

        private static bool ManageStoredNetworkAdapters(List<string> current)
        {
            try
            {
                // Joins with the same separator the reader splits on, then reads the value back;
                // the result is the IsNotNullOrEmptyList check of that read-back list, and false
                // when the write is rejected or throws.
                string adapterList = string.Join(";", current);
                if (Common.SetCaltetiaSecServiceConfigValue(Constants.ConfigKey.DisabledAdapters, adapterList))
                {
                    return ReadAdaptersStoredInConfig().IsNotNullOrEmptyList();
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.LogExceptionEncrypted(ex);
                return false;
            }
        }
        #endregion private methods
    }
}
