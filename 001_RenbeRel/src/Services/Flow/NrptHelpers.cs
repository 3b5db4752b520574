/*
 * Manages Windows NRPT rules in two ways: DnsClient PowerShell cmdlets run through
 * ExecuteCommands, and direct registry edits under a local and a group-policy base key. The cmdlet
 * path adds, removes and finds rules by namespace, quoting lists with
 * FormatStringArrayParameterInCmdlet and reading the new rule's name with GetNrptNameFromResult.
 * The registry path stores each rule as a subkey named by its id. WriteNRPTValues writes these
 * keys and ReadNRPTValues reads them, and the other helpers copy, search or delete them.
 * Task-returning methods other than ResolveDns finish synchronously, and many methods log
 * exceptions and return false or empty results rather than throwing.
 */
using RenbeRel.Services.Logging;
using RenbeRel.Services.RegistryUtils;
using Microsoft.Win32;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace RenbeRel.Services.Flow
{
    public static class NrptHelpers
    {
        // Local policy and group policy areas are slightly different
        // As far as I can tell, the only difference is that one has an entry under DNSClient, 
        // which seems to control how Windows evaluates NRPT rules ("local", as I've seen it)
        public const string dnsBaseGP = @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient";

        /// <summary>
        /// Rule keys sit one level below these base paths under HKEY_LOCAL_MACHINE, each subkey
        /// name being the rule id; WriteNRPTRule always writes the local base and writes the
        /// group-policy base only on request.
        /// </summary>
        public const string nrptBaseLocal = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig";
        public const string nrptBaseGP = @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient\DnsPolicyConfig";

        /// <summary>
        /// Registry value in each rule key that holds its DNS servers as one string,
        /// semicolon-separated when written by WriteNRPTRule.
        /// </summary>
        public static readonly string nrptRuleServersName = "GenericDNSServers";

        public const string NLABehavior = @"SYSTEM\CurrentControlSet\Services\NlaSvc\Parameters";
        public const string NLABehaviorKey = "AlwaysExpectDomainController";

        private readonly static ILogService _logService = LogService.GetInstance;
        private static readonly ExecuteCommands _executeCommands = new ExecuteCommands("");

        // Namespace entries should begin with a '.' but not end with one
        //
        // ConfigOptions values:
        //      0x1 - Use DNSSEC for all hosts in namespace
        //      0x2 - Require DNSSEC validation
        //      0x4 - Enable IPSEC
        //      0x8 - Use DNS server only, not other NRPT rules
        //
        // DisplayName is optional
        // ------------------------------------------------

        const int nrptOverrideDNS = 0x8;

        /// <summary>
        /// Value names inside each rule key; Name holds the rule's namespaces as a multi-string.
        /// </summary>
        const string nrptRuleVersionName = "Version";
        const string nrptRuleDomsName = "Name";
        const string nrptRuleFlagsName = "ConfigOptions";

        /// <summary>
        /// Keys of the dictionary that GetAllNrptRuleByNamespace returns.
        /// </summary>
        public const string LOCAL_NRPT_RULES = "local";
        public const string GLOBAL_NRPT_RULES = "global";

        /// <summary>
        /// Total attempts ResolveDns makes; only a lookup that throws uses one up.
        /// </summary>
        private static readonly int RETRY_COUNT = 3;

        private static readonly RegistryService _registryService = new RegistryService();

        /// <summary>
        /// Example: AddNrptRule(new List<string>() { ".xbox.com", ".bing.com"}, new List<string> { "10.1.1.2", "8.8.8.8" }, out string nrptName)
        /// </summary>
        /// <param name="nameSpaces"></param>
        /// <param name="nameServers"></param>
        /// <returns></returns>
        public static Task<bool> AddNrptRule(List<string> nameSpaces, List<string> nameServers, out string nrptName)
        {
            // Results are wrapped in Task.FromResult because a method with an out parameter cannot
            // be async, so the work runs synchronously; nrptName stays empty unless the cmdlet
            // succeeds.
            nrptName = string.Empty;
            try
            {
                // No servers means no rule to add: this returns true with an empty nrptName. A
                // null server list throws here and ends in the catch as false.
                if (nameServers.Count == 0)
                {
                    return Task.FromResult(true);
                }
                var parameterNameSpaces = FormatStringArrayParameterInCmdlet(nameSpaces);
                var parameternameServers = FormatStringArrayParameterInCmdlet(nameServers);
                // An empty namespace list also formats to an empty string and is rejected here.
                if (string.IsNullOrEmpty(parameterNameSpaces)
                    || string.IsNullOrEmpty(parameternameServers))
                {
                    _logService.LogError("AddNrptRule Parameters are null or empty!!");
                    return Task.FromResult(false);
                }
                // -PassThru makes the cmdlet print the new rule, and GetNrptNameFromResult picks
                // its name from that output.
                if (!_executeCommands.RunPowerShellCommand($"Add-DnsClientNrptRule -Namespace {parameterNameSpaces} -NameServers {parameternameServers} -PassThru", out var result))
                {
                    return Task.FromResult(false);
                }

                nrptName = GetNrptNameFromResult(result);

                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                _logService.LogError(ex.Message);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Removes the NRPT rule with the given name
        /// </summary>
        /// <param name="nrptName"></param>
        /// <returns></returns>
        public static Task<bool> RemoveNrptRule(string nrptName)
        {
            try
            {
                if (string.IsNullOrEmpty(nrptName))
                {
                    _logService.LogError("RemoveNrptRule Parameters are null or empty!!");
                    return Task.FromResult(false);
                }
                // The name is trimmed and its single quotes doubled inside a single-quoted
                // literal, so "{A'B}" becomes '{A''B}'.
                if (!_executeCommands.RunPowerShellCommand($"Remove-DnsClientNrptRule -Name '{nrptName.Trim().Replace("'", "''")}' -Force", out var result))
                {
                    _logService.LogError($"RemoveNrptRule fail!! Message: {result}");
                    return Task.FromResult(false);
                }
                _logService.LogInfo($"RemoveNrptRule successfully!!");

                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                _logService.LogError(ex.Message);
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// get the rule based on the list of namespaces
        /// </summary>
        /// <param name="nameSpaces"></param>
        public static Task<List<string>> GetNrptRuleByNameSpaces(List<string> nameSpaces)
        {
            // Holds the matched rule names and is returned as it stands from the catch as well, so
            // a partial list can come back.
            List<string> result = new List<string>();
            try
            {
                if (nameSpaces == null)
                {
                    return Task.FromResult(new List<string>());
                }
                if (nameSpaces.Count == 0)
                {
                    return Task.FromResult(new List<string>());
                }

                _executeCommands.RunPowerShellCommand($"Get-DnsClientnrptRule", out var output);

                // Singleline lets .*? run across lines from a Name line to the next Namespace
                // line; both values must be in braces to match, and the captured name keeps its
                // braces, e.g. "{X}".
                string patternDic = @"Name\s+:\s+({[^}]+})" +  // Match and capture Name value
                                    @"\r\n.*?" +  // Match any characters (non-greedy) until "Namespace"
                                    @"Namespace\s+:\s+({[^}]+})";  // Match and capture Namespace value

                foreach (Match dMatch in Regex.Matches(output, patternDic, RegexOptions.Singleline))
                {
                    string capturedName = dMatch.Groups[1].Value;
                    // For "{.a.com, .b.com}" the split gives ".a.com" and ".b.com": the entries
                    // are trimmed, as the input is.
                    var nameSpacesInRegistry = new List<string>(dMatch.Groups[2].Value.Replace("{", "").Replace("}", "").Split(",", StringSplitOptions.TrimEntries));

                    foreach (var space in nameSpaces)
                    {
                        // Input namespaces are trimmed before an exact, case-sensitive match, and
                        // each rule name is added once even if several namespaces hit it; e.g.
                        // input [" .b.com"] against rule {X} with {.a.com, .b.com} gives ["{X}"].
                        if (nameSpacesInRegistry.Contains(space.Trim()) && !result.Contains(capturedName))
                        {
                            result.Add(capturedName);
                        }
                    }
                }
                return Task.FromResult(result);
            }
            catch (Exception ex)
            {
                _logService.LogError(ex.Message);
                return Task.FromResult(result);
            }
        }

        /// <summary>
        /// Resolve
        /// </summary>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public static async Task<List<string>> ResolveDns(string hostName)
        {
            // An empty host name returns an empty list without any lookup.
            if (string.IsNullOrEmpty(hostName))
            {
                _logService.LogError("ResolveDns Parameters are null or empty!!");
                return new List<string>();
            }

            List<string> result = new List<string>();
            var retryCounter = RETRY_COUNT;

            // The loop ends on the first lookup that returns, even one with no addresses, or after
            // three throwing attempts; the list then holds that one lookup's addresses, or
            // nothing.
            while (retryCounter > 0)
            {
                try
                {
                    // Only IPv4 addresses are requested.
                    var dnsResult = await System.Net.Dns.GetHostEntryAsync(hostName, AddressFamily.InterNetwork);

                    if (dnsResult != null)
                    {
                        if (dnsResult.AddressList?.Length > 0)
                        {
                            foreach (IPAddress ipAddress in dnsResult.AddressList)
                            {
                                result.Add(ipAddress.ToString());
                            }
                        }
                    }
                    break;
                }
                catch (Exception ex)
                {
                    _logService.LogError(ex.Message);
                    retryCounter--;
                }
            }

            return result;
        }

        /// <summary>
        /// Takes the first non-blank line of the cmdlet output and returns the text between its
        /// first and second colons, trimmed; e.g. "Name : {ABC}\r\n..." gives "{ABC}". A value with
        /// a colon of its own is cut there, and a line with no colon gives an empty string.
        /// </summary>
        public static string GetNrptNameFromResult(string result)
        {
            if (string.IsNullOrEmpty(result))
            {
                _logService.LogError("GetNrptNameFromResult Parameters are null or empty!!");
                return string.Empty;
            }

            var nameWithBraces = result
                .Replace("\r", "")
                .Split("\n")
                .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))
                ?.Split(":");
            if (nameWithBraces != null && nameWithBraces.Length > 1)
            {
                _logService.LogInfo($"GetNrptNameFromResult done with the result {nameWithBraces[1]}!!");
                return nameWithBraces[1].Trim();
            }
            _logService.LogError($"GetNrptNameFromResult fail!!");

            return string.Empty;
        }

        /// <summary>
        /// Quotes each entry for a PowerShell array argument, doubling single quotes and turning
        /// null entries into empty strings; e.g. ["a.com", "o'b"] gives 'a.com','o''b'. A null or
        /// empty list gives an empty string, which AddNrptRule rejects.
        /// </summary>
        public static string FormatStringArrayParameterInCmdlet(List<string> stringArray)
        {
            if (stringArray == null
                || stringArray?.Count == 0)
            {
                return string.Empty;
            }
            var stringArrayWithSeparator = String.Join("','", stringArray.Select(s => (s ?? string.Empty).Replace("'", "''")));
            return $"'{stringArrayWithSeparator}'";
        }

        public static bool WriteNRPTRule(string ruleID, List<string> servers, List<string> nameSpaces, bool isWriteAsGP)
        {
            try
            {
                _logService.LogInfo($"WriteNRPTRule: {ruleID} for namespace {string.Join(", ", nameSpaces)} with local servers {string.Join(", ", servers)}");

                List<string> destinations = new List<string> { nrptBaseLocal};
                if (isWriteAsGP)
                {
                    destinations.Add(nrptBaseGP);
                }

                foreach (var destination in destinations)
                {
                    // CreateSubKey with writable access opens an existing rule key, so an existing
                    // rule with this id is overwritten in place.
                    var nrptPath = string.Join("\\", new[] { destination, ruleID });

                    // Use CreateSubKey, in case it doesn't already exist
                    var rule = Registry.LocalMachine.CreateSubKey(nrptPath, true);
                    if (rule != null)
                    {
                        WriteNRPTValues(rule, string.Join(";", servers), nameSpaces);
                    }
                }

                // True means only that no exception was thrown; the result of WriteNRPTValues is
                // not checked.
                return true;
            }
            catch (Exception ex)
            {
                _logService.LogError(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies local rules to the group-policy base for ids not yet present there, creating the
        /// base if needed, and leaves existing group-policy rules untouched. Returns false when the
        /// local base is missing or no copy was started; the copies' own results are not examined.
        /// </summary>
        public static bool CopyNRPTRulesToGP(List<string> ruleIds)
        {
            if (!_registryService.ExistInRegistry(nrptBaseLocal))
            {
                return false;
            }

            RegistryKey nrproRoot;

            if (!_registryService.ExistInRegistry(nrptBaseGP))
            {
                nrproRoot = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(nrptBaseGP);
            }
            else
            {
                nrproRoot = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(nrptBaseGP);
            }

            // Existing group-policy ids are read once before copying, so an id listed twice in
            // ruleIds starts two copies.
            var policyRuleIds = nrproRoot.GetSubKeyNames();
            nrproRoot.Close();

            var copyTasks = new List<Task>();
            foreach (var id in ruleIds)
            {
                if (!policyRuleIds.Contains(id))
                {
                    copyTasks.Add(CopyNRPTRule(id));
                }
            }

            // CopyNRPTRule does its work before returning a completed task, so an exception from
            // it surfaces at the Add call above, not here.
            Task.WaitAll(copyTasks.ToArray());

            return copyTasks.Count > 0;
        }

        /// <summary>
        /// Copies one rule's Name and GenericDNSServers values from the local key to the
        /// group-policy key, and WriteNRPTValues rewrites Version and ConfigOptions there.
        /// </summary>
        public static Task<bool> CopyNRPTRule(string ruleID)
        {
            var ruleOriginPath = string.Join("\\", new[] { nrptBaseLocal, ruleID });
            var ruleDestinationPath = string.Join("\\", new[] { nrptBaseGP, ruleID });

            var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ruleOriginPath);
            if (key == null)
            {
                return Task.FromResult(false);
            }
            // CreateSubKey opens the destination if it already exists, so a group-policy rule with
            // this id is overwritten.
            var destination = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(ruleDestinationPath, true);
            if (destination == null)
            {
                key.Close();
                return Task.FromResult(false);
            }

            // ReadNRPTValues returns an empty dictionary on error, not null, so an empty one is a
            // failed read too.
            var rule = ReadNRPTValues(key);
            key.Close();
            if (rule == null || rule.Count == 0)
            {
                destination.Close();
                return Task.FromResult(false);
            }

            // Name must be a multi-string: a missing value gives a null array and any other type
            // fails the cast, and with no catch here either exception reaches the caller.
            return Task.FromResult(WriteNRPTValues(destination, rule[nrptRuleServersName].ToString(), ((string[])rule[nrptRuleDomsName]).ToList<string>()));

        }

        /// <summary>
        /// Sets all four rule values on an open writable key, overwriting any present; on an
        /// exception it logs and returns false, and values set before the failure stay.
        /// </summary>
        public static bool WriteNRPTValues(RegistryKey key, string servers, List<string> doms)
        {
            try
            {
                // Version
                key.SetValue(nrptRuleVersionName, 2, RegistryValueKind.DWord);

                // Domain names / suffixes
                key.SetValue(nrptRuleDomsName, doms.ToArray(), RegistryValueKind.MultiString);

                // DNS servers
                key.SetValue(nrptRuleServersName, servers);

                // Only use the configured DNS servers, don't fall back to other DNS servers (VPN, interface, etc.)
                key.SetValue(nrptRuleFlagsName, nrptOverrideDNS, RegistryValueKind.DWord);
                return true;
            }
            catch (Exception ex)
            {
                _logService.LogError(ex.Message);
                return false;
            };

        }

        /// <summary>
        /// Returns Name as stored (a string[] for a multi-string, null if absent) and
        /// GenericDNSServers as a string. A missing servers value makes ToString throw, so that
        /// rule reads as an empty dictionary.
        /// </summary>
        public static Dictionary<string, object?> ReadNRPTValues(RegistryKey key)
        {
            try
            {
                var ruleValue = new Dictionary<string, object?>();

                var domains = key.GetValue(nrptRuleDomsName);
                ruleValue.Add(nrptRuleDomsName, domains);

                var servers = key.GetValue(nrptRuleServersName);
                ruleValue.Add(nrptRuleServersName, servers.ToString());
                return ruleValue;
            }
            catch (Exception ex)
            {
                _logService.LogError(ex.Message);
                return new Dictionary<string, object?>();
            }
        }

        public static Dictionary<string, object?> ReadNRPTValuesByID(string id, bool isGlobal)
        {
            try
            {
                // isGlobal picks the group-policy base; a missing rule key gives an empty
                // dictionary, the same as a failed read.
                var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                Path.Combine(isGlobal ? nrptBaseGP : nrptBaseLocal, id));

                if (key == null)
                {
                    return new Dictionary<string, object?>();
                }

                return ReadNRPTValues(key);
            }
            catch (Exception ex)
            {
                _logService.LogError(ex.Message);
                return new Dictionary<string, object?>();
            }
        }

        /// <summary>
        /// Returns false only for a null id and true otherwise, even when a deletion throws and the
        /// error is only logged.
        /// </summary>
        public static bool DelRuleKey(string nrptRuleID, bool isWriteAsGp = false)
        {
            if (nrptRuleID == null)
            {
                return false;
            }

            _logService.LogError("Start deleting NRPT rule id " + nrptRuleID);
            try
            {
                // Always trying to delete the local rule
                var localRuleKey = string.Join("\\", new[] { nrptBaseLocal, nrptRuleID });
                // The local rule is removed whatever isWriteAsGp says.
                if (_registryService.ExistInRegistry(localRuleKey))
                {
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(localRuleKey);
                }

                if (isWriteAsGp)
                {
                    var policyRuleKey = string.Join("\\", new[] { nrptBaseGP, nrptRuleID });
                    if (_registryService.ExistInRegistry(policyRuleKey))
                    {
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(policyRuleKey);

                        // Once the last group-policy rule is gone, the DnsPolicyConfig policy key
                        // itself is deleted, after which DetectWriteAsGP returns false; the count
                        // check means DeleteSubKey never meets a key that still has subkeys.
                        if (Microsoft.Win32.Registry.LocalMachine.OpenSubKey(nrptBaseGP).GetSubKeyNames().Length == 0)
                        {
                            Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(nrptBaseGP);
                        }
                    }
                }
                _logService.LogError("Done deleting NRPT rule id " + nrptRuleID);
            }
            catch (Exception oops)
            {
                _logService.LogError("Error deleting NRPT rule id " + nrptRuleID + ": " + oops.Message);
            }
            return true;
        }

        public static Dictionary<string, List<string>> GetAllNrptRuleByNamespace(List<string> nameSpace)
        {
            var nrptById = new Dictionary<string, List<string>>();
            // The local and group-policy scans run separately and each catches its own errors, so
            // a failure in one still leaves the other's ids.
            var localById = GetNrptRuleByNamespace(nameSpace, false);
            nrptById.Add(LOCAL_NRPT_RULES, localById);

            var globalById = GetNrptRuleByNamespace(nameSpace, true);
            nrptById.Add(GLOBAL_NRPT_RULES, globalById);

            return nrptById;
        }

        /// <summary>
        /// Scans every rule subkey under the chosen base and returns the ids whose Name holds any
        /// of the given namespaces; stored entries are trimmed but input ones are not, and matching
        /// is exact and case-sensitive.
        /// </summary>
        public static List<string> GetNrptRuleByNamespace(List<string> nameSpace, bool isGlobal)
        {
            var result = new List<string>();
            try
            {
                var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(isGlobal ? nrptBaseGP : nrptBaseLocal);

                // A missing base means no rules there and is not logged as an error.
                if (key == null)
                {
                    return result;
                }

                var ruleIds = key.GetSubKeyNames();
                foreach (var ruleId in ruleIds)
                {
                    var subkey = key.OpenSubKey(ruleId);
                    var data = ReadNRPTValues(subkey);
                    // A rule without a multi-string Name, or whose values cannot be read, matches
                    // no namespace, and the scan goes on with the remaining rules.
                    var tempNameSpaces = data.GetValueOrDefault(nrptRuleDomsName) as string[] ?? Array.Empty<string>();
                    foreach (var ns in tempNameSpaces)
                    {
                        // Each rule id is added once even if several of its namespaces match.
                        if (nameSpace.Contains(ns.Trim()) && !result.Contains(ruleId))
                        {
                            result.Add(ruleId);
                        }
                    }
                    subkey.Close();
                }

                key.Close();
            }
            catch (Exception ex)
            {
                _logService.LogError(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Detect if Windows NRPT service is reading nrpt rules from the group policy location
        /// </summary>
        /// <returns>True if Windows is reading, false if not</returns>
        public static bool DetectWriteAsGP()
        {
            // Only the existence of the group-policy base key is checked, not whether it holds any
            // rules.
            var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(nrptBaseGP);

            // Registry doesn't exist, nothing to do
            if (key == null)
            {
                return false;
            }

            key.Close();
            return true;
        }

        /// <summary>
        /// Looks up the process id of the Dnscache service through WMI and force-stops that
        /// process; doubled braces in the interpolated command reach PowerShell as single braces of
        /// a script block, and a reported id of 0 counts as success with nothing stopped.
        /// </summary>
        public static Task<bool> RefreshNRPTRules()
        {
            // Better to completely kill the DNS cache and force a restart
            if (!_executeCommands.RunPowerShellCommand($"(Get-WmiObject Win32_Service | Where-Object {{ $_.Name -eq 'Dnscache' }}).ProcessId", out var result))
            {
                _logService.LogError($"RefreshNRPTRules fail!! Message: {result}");
                return Task.FromResult(false);
            }
            if (string.IsNullOrEmpty(result))
            {
                _logService.LogError($"RefreshNRPTRules fail!! Message: cannot find dns client");
                return Task.FromResult(false);
            }

            // Line breaks are removed before parsing, so "1234\r\n" becomes "1234"; any other
            // non-numeric text fails TryParse and returns false.
            var dnsPID = result.Replace("\r\n", string.Empty);
            if (dnsPID == "0")
            {
                _logService.LogError($"RefreshNRPTRules fail!! Message: dns client already stop");
                return Task.FromResult(true);
            }

            if (!int.TryParse(dnsPID.Trim(), out var dnsProcessId))
            {
                _logService.LogError($"RefreshNRPTRules fail!! Message: invalid dns client process id");
                return Task.FromResult(false);
            }

            // Force-stops the Dnscache host process by the id found above.
            if (!_executeCommands.RunPowerShellCommand($"Stop-Process {dnsProcessId} -Force", out var stopResult))
            {
                _logService.LogError($"RefreshNRPTRules fail!! Message: {stopResult}");
                return Task.FromResult(false);
            }
            return Task.FromResult(true);
        }
    }
}
