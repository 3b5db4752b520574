/*
 * Defines the switches the CommandLine library parses from the process arguments. Program.Main
 * builds one instance with ParseArguments, uses the Console flag to choose between a console run
 * and a service run, and passes the whole object to Service. Every option is optional, so any
 * switch left unset keeps its type default (null, false or 0), except the listen port.
 */
using CommandLine;

namespace RenbeRel
{
    public class CommandLineOptions
    {
        /// <summary>
        /// Value(0) binds the first positional argument rather than a named switch; when no
        /// positional argument is given, Path stays null.
        /// </summary>
        [Value(0, Required = false, HelpText = "Application to launch as current logged in user that owned the console.")]
        public string Path { get; set; }
        [Option('c', "console", Required = false, HelpText = "Run as Console app rather than a service.")]
        public bool Console { get; set; }
        [Option('p', "provision", Required = false, HelpText = "Override provisioning URL.")]
        public string ProvisioningServer { get; set; }
        [Option('a', "authentication", Required = false, HelpText = "Authentication Server.")]
        public string AuthenticationServer { get; set; }
        /// <summary>
        /// This option has no short letter, so only its long name can set it; when omitted it stays
        /// false.
        /// </summary>
        [Option("test mode for CI tests", Required = false, HelpText = "Run service in ci test mode.")]
        public bool CiMode { get; set; }
        [Option('n', "notrust", Required = false, HelpText = "Skip trust network checks.")]
        public bool NoTrust { get; set; }
        [Option('u', "tenant", Required = false, HelpText = "Tenant Id.")]
        public string TenantId { get; set; }
        [Option('k', "token", Required = false, HelpText = "Authentication Token.")]
        public string Token { get; set; }
        [Option('f', "policy file path", Required = false, HelpText = "Path to policy file ")]
        public string PolicyFilePath { get; set; }
        [Option('i', "ignore", Required = false, HelpText = "Ignore certificate errors in cef.")]
        public bool IgnoreCertificateErrors { get; set; }
        /// <summary>
        /// An int switch that is not supplied reads as 0, so consumers cannot tell "not set" from
        /// an explicit 0.
        /// </summary>
        [Option('s', "set polling interval", Required = false, HelpText = "Set provisioning polling interval.")]
        public int SetPollingInterval { get; set; }
        /// <summary>
        /// The initializer supplies 8092 when -l is not passed; an explicit value replaces it.
        /// </summary>
        [Option('l', "listen", Required = false, HelpText = "Proxy listen port.")]
        public int  ProxyListenPort { get; set; } = 8092;
        [Option('x', "proxy", Required = false, HelpText = "Upstream proxy for CPS.")]
        public string ProxyServer { get; set; }
        [Option('y', "authproxy", Required = false, HelpText = "Upstream proxy for auth.")]
        public string AuthProxyServer { get; set; }
        [Option('e', "proxydomains", Required = false, HelpText = "Auth domains to send via upstream auth proxy.")]
        public string AuthProxyDomains { get; set; }
        [Option('d', "debug", Required = false, HelpText = "Extra debug logging.")]
        public bool Debug { get; set; }
        /// <summary>
        /// Like the polling interval, this stays 0 when the switch is absent.
        /// </summary>
        [Option('v', "api version", Required = false, HelpText = "Set api version")]
        public int ApiVersion { get; set; }
        [Option('g', "app catalog path", Required = false, HelpText = "Path to app catalog file")]
        public string AppCatalogPath { get; set; }
        [Option('o', "args", Required = false, HelpText = "WebView2 chromium command line args")]
        public string WebView2Cmdline { get; set; }
        [Option('t', "sso", Required = false, HelpText = "Enable SSO")]
        public bool EnableSso { get; set; }
    }
}
