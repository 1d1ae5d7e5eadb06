/*
 * Unpacks an embedded zip payload into a new staging folder, runs the installer executable from
 * it, and returns that installer's exit code. Main accepts no arguments, or exactly the
 * installer-check form with a result file. The plain form relaunches itself elevated if needed and
 * stages under Program Files. The check form stages beside the result file and passes that path
 * on. The staging folder is deleted after the run, whether it succeeds or fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;

internal static class ClientSetupLauncher
{
    [STAThread]
    private static int Main(string[] args)
    {
        string resultFile = args.Length == 3
            && args[0] == "--installer-check"
            && args[1] == "--result-file"
                ? Path.GetFullPath(args[2])
                : null;

        // Any other arguments return 2, e.g. a lone --installer-check; a 32-bit process also
        // returns 2.
        if (args.Length != 0 && resultFile == null) return 2;
        if (!Environment.Is64BitProcess) return 2;

        try
        {
            if (resultFile == null)
            {
                WindowsPrincipal principal = new WindowsPrincipal(
                    WindowsIdentity.GetCurrent());
                if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    ProcessStartInfo start = new ProcessStartInfo(Application.ExecutablePath);
                    start.UseShellExecute = true;
                    start.Verb = "runas";
                    // The non-elevated copy reports only whether the elevated copy started (0) or
                    // not (1); it does not wait for that copy's exit code.
                    using (Process elevated = Process.Start(start)) return elevated == null ? 1 : 0;
                }
            }

            string parent = resultFile == null
                ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                : Path.GetDirectoryName(resultFile);

            // A parent that is a reparse point is refused before anything is created; a missing
            // parent makes GetAttributes throw, which ends in the catch with 1.
            if (string.IsNullOrEmpty(parent)
                || (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Setup needs an ordinary staging directory.");

            string fullParent = Path.GetFullPath(parent);
            string stage = Path.GetFullPath(Path.Combine(
                fullParent,
                "DaldeNia Setup " + Guid.NewGuid().ToString("N")));

            // Confirms the combined path is a direct child of the parent, so the cleanup below
            // stays within it.
            if (!string.Equals(Path.GetDirectoryName(stage),
                fullParent, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Setup staging must remain inside its designated directory.");

            if (Directory.Exists(stage)) throw new IOException("Setup staging already exists.");
            Directory.CreateDirectory(stage);

            try
            {
                Extract(stage);
                string setup = Path.Combine(stage, "DaldeNia-Client-Setup-x64.exe");
                ProcessStartInfo info = new ProcessStartInfo(setup);
                info.UseShellExecute = false;
                info.WorkingDirectory = stage;
                if (resultFile != null)
                    info.Arguments = "--installer-check --result-file \"" + resultFile + "\"";

                using (Process enroll = Process.Start(info))
                {
                    if (enroll == null) throw new IOException("Unable to start DaldeNia enrollment.");
                    // Waiting is needed because the finally block deletes the folder the installer
                    // runs from.
                    enroll.WaitForExit();
                    return enroll.ExitCode;
                }
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the installer's exit code or
                // the original exception.
                try
                {
                    // Never recursively remove a junction/symlink planted at the staging path.
                    if ((File.GetAttributes(stage) & FileAttributes.ReparsePoint) == 0)
                        Directory.Delete(stage, true);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex)
        {
            // Error 1223 is the cancelled-operation code raised when the user refuses the
            // elevation prompt, and it counts as success.
            if (ex is System.ComponentModel.Win32Exception
                && ((System.ComponentModel.Win32Exception)ex).NativeErrorCode == 1223) return 0; // User declined UAC.
            // In check mode errors are silent, and only exit code 1 reports them.
            if (resultFile == null) MessageBox.Show(ex.Message, "DaldeNia Windows Agent Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void Extract(string stage)
    {
        // The trailing separator stops the prefix test from accepting sibling folders whose names
        // merely start with the stage name.
        string prefix = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;

        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DesktopPayload.zip"))
        {
            if (stream == null) throw new IOException("Setup payload is missing.");
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                // Sums the declared uncompressed sizes, so with entries of 400 and 300 MiB the
                // second pushes the total to 700 and aborts before it is written.
                long total = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    total += entry.Length;
                    if (total > 600L * 1024 * 1024) throw new IOException("Setup payload exceeds its size limit.");

                    string destination = Path.GetFullPath(Path.Combine(stage, entry.FullName));
                    // Rooted names or names climbing out with .. segments resolve outside the
                    // prefix and abort extraction.
                    if (!destination.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Invalid setup path.");

                    // An empty Name marks a directory entry.
                    if (entry.Name.Length == 0) Directory.CreateDirectory(destination);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        // Without overwrite, a duplicate entry that targets an existing file
                        // throws.
                        entry.ExtractToFile(destination);
                    }
                }
            }
        }
    }
}
