/*
 * Main picks one of three paths from its arguments. The exact form `--installer-check
 * --result-file FILE` writes the embedded payload check as JSON to FILE. No arguments plus a
 * usable client-setup.json opens the enrollment window. Everything else runs an admin command and
 * prints its result as JSON. Exit code 0 means success, 1 failure and 2 an unrecognised command
 * line, and failure text reaches the console only through SafeMessage.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace QuadeNor.Rmm.Desktop;

/// <summary>The setup program's start: the launcher's payload check, the client setup window, and the admin commands.</summary>
internal static class Program
{
    private const string Usage = """
        DaldeNia-Client-Setup-x64 COMMAND ...
          install PACKAGE URL TOKEN             install the agent service and enroll it
          update PACKAGE                        replace the agent binaries, keeping its enrollment
          enable-remote-support PACKAGE         install the RustDesk remote-support helper
          enable-updates PACKAGE                install the Windows Update helper
          refresh-update-helper PACKAGE         replace the update helper binaries
          trust-agent-publisher PEM SHA256      trust the agent release publisher key
          trust-test-certificate CER SHA256     trust a test server certificate
        With no command, a client-setup.json beside the program opens the setup window.
        """;

    /// <summary>
    /// Read with the web JSON defaults, so camelCase names such as serverUrl and enableRustDesk in
    /// the file bind to these properties.
    /// </summary>
    private sealed record ClientSetup(string ServerUrl, bool EnableRustDesk);

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    [STAThread]
    private static int Main(string[] args)
    {
        // The list pattern matches only these three arguments in this order; any extra or missing
        // argument falls through to the later paths.
        if (args is ["--installer-check", "--result-file", var resultFile])
        {
            try
            {
                // Whether a setup file exists is passed on as its own flag, and with no file the
                // URL is null and RustDesk counts as off.
                var setup = ReadSetup();
                Native.WriteJson(Path.GetFullPath(resultFile),
                    AgentInstaller.CheckEmbeddedPayload(setup is not null, setup?.ServerUrl, setup?.EnableRustDesk ?? false));
                // The result file is written through a temporary file and a move, so a reader
                // never sees half a document.
                return 0;
            }
            catch (Exception) { return 1; }
        }
        // A setup file with an empty serverUrl reads as null here. Empty arguments then reach
        // Command, which prints the usage and returns 2.
        if (args.Length == 0 && ReadSetup() is { } client)
        {
            // Initialize has to run before the first form is created, because it sets the
            // application's defaults.
            ApplicationConfiguration.Initialize();
            Application.Run(new ClientEnrollmentForm(client.ServerUrl, client.EnableRustDesk));
            return 0;
        }
        // Joins the console of the process that started setup (-1 is the parent), so the JSON and
        // messages below reach it. The result is ignored, so a launch with no parent console still
        // runs the command.
        AttachConsole(-1);
        try
        {
            // Main is synchronous because of STAThread, so it blocks on the command here.
            var result = Command(args).GetAwaiter().GetResult();
            // Null means no pattern in Command matched the arguments.
            if (result is null) { Console.WriteLine(Usage); return 2; }
            Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true }));
            return 0;
        }
        catch (Exception error)
        {
            // Only the messages of the exception types SafeMessage lists are shown; any other
            // error prints a fixed sentence.
            Console.Error.WriteLine(SafeMessage(error));
            return 1;
        }
    }

    /// <summary>
    /// Each pattern fixes the argument count. For example ["update"] alone, or "update" with two
    /// packages, matches nothing and gives null.
    /// </summary>
    private static async Task<object?> Command(string[] args) => args switch
    {
        ["install", var package, var url, var token] => await AgentInstaller.Install(package, url, token),
        ["update", var package] => await AgentInstaller.Update(package),
        ["enable-remote-support", var package] => await AgentInstaller.EnableRemoteSupport(package),
        ["enable-updates", var package] => await AgentInstaller.EnableUpdates(package),
        ["refresh-update-helper", var package] => await AgentInstaller.RefreshUpdateHelper(package),
        ["trust-agent-publisher", var pem, var sha256] => await AgentInstaller.TrustAgentReleasePublisher(pem, sha256),
        ["trust-test-certificate", var certificate, var sha256] => TrustCertificate(certificate, sha256),
        _ => null
    };

    /// <summary>
    /// TrustTestCertificate returns nothing, so this wraps it in a status object that Main can
    /// print like the other results.
    /// </summary>
    private static object TrustCertificate(string path, string sha256)
    {
        AgentInstaller.TrustTestCertificate(path, sha256);
        return new { Status = "TestCertificateTrusted" };
    }

    /// <summary>The client setup that the packaging wrote beside the program, or null.</summary>
    private static ClientSetup? ReadSetup()
    {
        // The file is looked for only in the program's own folder, not the working directory.
        var path = Path.Combine(FindBundle(), "client-setup.json");
        if (!File.Exists(path)) return null;
        var setup = JsonSerializer.Deserialize<ClientSetup>(File.ReadAllBytes(path), JsonSerializerOptions.Web);
        // A missing or empty ServerUrl fails the property pattern, so such a file counts as no
        // setup at all.
        return setup is { ServerUrl.Length: > 0 } ? setup : null;
    }

    /// <summary>The folder that holds the program and its "agent" package folder.</summary>
    public static string FindBundle() => Path.GetFullPath(AppContext.BaseDirectory);

    /// <summary>The message of a failure that this code raises on purpose; a general sentence for anything else.</summary>
    public static string SafeMessage(Exception error) =>
        error is IOException or InvalidOperationException or ArgumentException or UnauthorizedAccessException
            or TimeoutException or HttpRequestException
            ? error.Message
            : "Setup failed unexpectedly.";
}
