/*
 * Declares the command-line arguments parsed by the CommandLine library. These are an optional
 * positional JSON string plus switches and values for standalone stdin/stdout IPC, the
 * authentication server, tenant, certificate handling, the proxy port, WebView2 arguments and SSO.
 */
using CommandLine;

namespace ObdeVio;

public class CommandLineOptions
{
    /// <summary>
    /// First positional argument, and it is optional.
    /// </summary>
    [Value(0, Required = false, HelpText = "Initial JSON data.")]
    public string InitialData { get; set; }

    [Option('s', "standalone", Required = false, HelpText = "Run standalone with IPC via stdin/out.")]
    public bool Standalone { get; set; }

    [Option('a', "authentication", Required = false, HelpText = "Authentication server")]
    public string AuthenticationServer { get; set; }

    [Option('u', "tenant", Required = false, HelpText = "Tenant Id.")]
    public string TenantId { get; set; }

    [Option('i', "ignore", Required = false, HelpText = "Ignore certificate errors in cef.")]
    public bool IgnoreCertificateErrors { get; set; }

    /// <summary>
    /// Stays 8092 unless -l or --listen is given.
    /// </summary>
    [Option('l', "listen", Required = false, HelpText = "Proxy listen port.")]
    public int ProxyListenPort { get; set; } = 8092;

    [Option('o', "args", Required = false, HelpText = "WebView2 chromium command line args")]
    public string WebView2Cmdline { get; set; }

    [Option('t', "sso", Required = false, HelpText = "SSO enabled")]
    public bool EnableSso {get; set;}
}
