/*
 * Lists and installs Windows updates through the Windows Update Agent COM objects, which are
 * created by ProgID and called through dynamic late binding. Scan searches for applicable software
 * updates, maps up to 30 of them to UpdateItem records, and marks each one Available or Excluded
 * using CanInstall. Install searches again for one exact update ID and revision, and rechecks
 * eligibility and the approval deadline. It downloads the update if needed, checks the deadline
 * again, then installs quietly. Search results that fail CheckResult surface as a COMException, so
 * callers of Scan and Install must handle it.
 */
using System.Runtime.InteropServices;
using QuadeNor.Rmm.Contracts;

namespace QuadeNor.Rmm.Agent;

internal static class WindowsUpdates
{
    /// <summary>
    /// Scan uses these search criteria as they stand. Install appends an exact-target predicate
    /// with "and".
    /// </summary>
    private const string Applicable = "IsInstalled=0 and IsHidden=0 and Type='Software' and DeploymentAction='Installation'";
    /// <summary>
    /// CanInstall compares each classification category ID against this set, ignoring case.
    /// </summary>
    private static readonly HashSet<string> InstallableCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "0FA1201D-4330-4FA8-8AE9-B877473B6441", "E6CF1350-C01B-414D-A61F-263D14D133B4",
        "28BC880E-0592-4CBF-8F95-C79B17911D5F", "CD5FFD1E-E932-4E3A-BF74-18BF0B1BBD83",
        "E0789628-CE08-4437-BE74-2495B842F43B"
    };

    /// <summary>
    /// A null result means the state is unknown because the COM call threw. It does not mean no
    /// restart is needed.
    /// </summary>
    public static bool? RestartPending()
    {
        try { return Create("Microsoft.Update.SystemInfo").RebootRequired; }
        catch (COMException) { return null; }
    }

    public static (UpdateItem[] Updates, bool Truncated) Scan()
    {
        dynamic session = CreateSession();
        dynamic results = session.CreateUpdateSearcher().Search(Applicable);
        CheckResult(results);
        int total = results.Updates.Count;
        var updates = new List<UpdateItem>();
        // At most 30 updates are mapped, however many the search returns.
        for (int i = 0; i < Math.Min(total, 30); i++)
        {
            dynamic update = results.Updates.Item(i);
            // The ID is reformatted to the hyphenated "D" form, which is the same form Install
            // writes into its search predicate.
            string id = Guid.Parse((string)update.Identity.UpdateID).ToString("D");
            string? kb = update.KBArticleIDs.Count > 0 ? "KB" + (string)update.KBArticleIDs.Item(0) : null;
            // Titles are cut to 180 characters. Classification decides between "Available" and
            // "Excluded", but the update is still listed either way.
            updates.Add(new UpdateItem(new UpdateTarget("Windows", id, (int)update.Identity.RevisionNumber),
                ((string)update.Title)[..Math.Min(((string)update.Title).Length, 180)], kb, null, null,
                CanInstall(update) ? "Available" : "Excluded"));
        }
        // Truncated is true only when the search found more than were mapped. For example, a total
        // of 45 gives 30 items and true.
        return (updates.ToArray(), total > updates.Count);
    }

    public static UpdateOutcome Install(UpdateTarget target, DateTime approvedUntil)
    {
        dynamic session = CreateSession();
        dynamic searcher = session.CreateUpdateSearcher();
        // Guid.Parse throws on a malformed ID before it reaches the query. The revision is
        // formatted culture-invariant.
        var targetPredicate = $"UpdateID='{Guid.Parse(target.Id):D}' and RevisionNumber={target.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
        dynamic matches = searcher.Search(
            $"{Applicable} and {targetPredicate}");
        CheckResult(matches);
        // With zero or several applicable matches, the code checks whether this exact revision is
        // already installed before blocking.
        if (matches.Updates.Count != 1)
        {
            dynamic installedMatches = searcher.Search("IsInstalled=1 and " + targetPredicate);
            CheckResult(installedMatches);
            if (installedMatches.Updates.Count == 1)
                return new("AlreadyCurrent", "Windows already reports this revision installed.",
                    null, RestartPending());
            return new("Blocked", "The approved Windows update revision is no longer applicable. Run a new check.");
        }
        dynamic update = matches.Updates.Item(0);
        if (!CanInstall(update)) return new("Blocked", "The update is excluded from unattended installation.");
        // approvedUntil is compared with DateTime.UtcNow, so the caller must pass a UTC value.
        if (DateTime.UtcNow >= approvedUntil)
            return new("Blocked", "The install authorization expired during applicability checking.");
        dynamic updates = Create("Microsoft.Update.UpdateColl");
        updates.Add(update);
        if (!(bool)update.IsDownloaded)
        {
            try
            {
                dynamic downloader = session.CreateUpdateDownloader();
                downloader.Updates = updates;
                dynamic result = downloader.Download();
                // Any download result code other than 2 fails, reporting the HResult of the first
                // and only update.
                if ((int)result.ResultCode != 2)
                    return new("DownloadFailed", "Windows Update did not finish downloading the selected revision.",
                        (int)result.GetUpdateResult(0).HResult);
            }
            catch (COMException error)
            {
                return new("DownloadFailed", "Windows Update could not download the selected revision.", error.HResult);
            }
        }
        // The deadline is checked again because the download may take long enough for the approval
        // to lapse.
        if (DateTime.UtcNow >= approvedUntil)
            return new("Blocked", "Download finished after authorization expired. Approve the update again to install it.");
        dynamic install = session.CreateUpdateInstaller();
        install.AllowSourcePrompts = false;
        install.ForceQuiet = true;
        // A busy agent or a restart needed before installation blocks the install before any
        // update is handed to the installer.
        if ((bool)install.IsBusy || ((bool)install.RebootRequiredBeforeInstallation))
            return new("Blocked", "Windows Update is busy or requires a restart before installation.");
        install.Updates = updates;
        dynamic installResult = install.Install();
        dynamic updateResult = installResult.GetUpdateResult(0);
        // A restart is reported if either the overall result or the per-update result asks for
        // one, even when installation failed.
        bool restartPending = (bool)installResult.RebootRequired || (bool)updateResult.RebootRequired;
        if ((int)installResult.ResultCode != 2 || (int)updateResult.ResultCode != 2)
            return new("InstallFailed", "Windows Update did not confirm installation of the selected revision.",
                (int)updateResult.HResult, restartPending);
        return new("Installed", "Windows Update reported the selected revision installed.",
            (int)updateResult.HResult, restartPending);
    }

    /// <summary>
    /// Returns true only if the update is not browse-only, its EULA is accepted, and it cannot
    /// request user input. It also needs at least one UpdateClassification category, and every such
    /// category must be in InstallableCategories. An update with no classification category returns
    /// false.
    /// </summary>
    private static bool CanInstall(dynamic update)
    {
        if ((bool)update.BrowseOnly) return false;
        if (!(bool)update.EulaAccepted || (bool)update.InstallationBehavior.CanRequestUserInput) return false;
        dynamic categories = update.Categories;
        bool installable = false;
        for (int i = 0; i < (int)categories.Count; i++)
        {
            dynamic category = categories.Item(i);
            if (string.Equals((string)category.Type, "UpdateClassification", StringComparison.OrdinalIgnoreCase))
            {
                string id = (string)category.CategoryID;
                if (!InstallableCategories.Contains(id)) return false;
                installable = true;
            }
        }
        return installable;
    }

    /// <summary>
    /// Any result code other than 2 throws, so partial searches never reach the callers.
    /// </summary>
    private static void CheckResult(dynamic result)
    {
        if ((int)result.ResultCode != 2)
            throw new COMException("Windows Update returned incomplete scan results.");
    }

    private static dynamic CreateSession()
    {
        dynamic session = Create("Microsoft.Update.Session");
        session.ClientApplicationID = "AxRMM";
        return session;
    }

    /// <summary>
    /// With throwOnError set, an unregistered ProgID throws instead of returning null.
    /// </summary>
    private static dynamic Create(string name) =>
        Activator.CreateInstance(Type.GetTypeFromProgID(name, throwOnError: true)!)!;
}
