/*
 * Decides whether an inspection snapshot is acceptable. Each of its four sections must pass the
 * shared section checks, and each item must pass that section's field rules. Any null, oversized
 * or out-of-range value makes Valid return false.
 */
namespace QuadeNor.Rmm.Contracts;

public static class InspectionValidation
{
    /// <summary>
    /// Null is always rejected, and required text must also not be empty or only whitespace.
    /// </summary>
    private static bool Text(string? value, int max, bool required = false) =>
        value is not null && value.Length <= max && (!required || !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// A section counts as fresh only if it was collected within the last day and at most five
    /// minutes ahead of this machine's clock. An Unavailable section must have an empty item array.
    /// </summary>
    private static bool Section<T>(CollectedSection<T>? section, int limit, Func<T, bool> validate) =>
        section is
        {
            Status: "Available" or "Partial" or "Unavailable"
        } &&
        section.CollectedUtc > DateTime.UtcNow.AddDays(-1) &&
        section.CollectedUtc <= DateTime.UtcNow.AddMinutes(5) &&
        (section.Note is null || section.Note.Length <= 1000) &&
        section.Items is not null && section.Items.Length <= limit &&
        (section.Status != "Unavailable" || section.Items.Length == 0) &&
        section.Items.All(x => x is not null && validate(x));

    public static bool Valid(InspectionSnapshot? i) => i is not null &&
        Section(i.Services, 1000, x => Text(x.Name, 256, true) && Text(x.DisplayName, 256)
            && Text(x.State, 40) && Text(x.StartMode, 40) && x.ProcessId >= 0) &&
        Section(i.Processes, 500, x => x.Id >= 0 && Text(x.Name, 256, true) &&
            x.MemoryBytes >= 0 && x.SessionId >= 0) &&
        Section(i.Software, 1000, x => Text(x.Name, 256, true) && Text(x.Version, 256) &&
            Text(x.Publisher, 256) && x.Architecture is "64-bit" or "32-bit") &&
        Section(i.Events, 200, x => x.RecordId >= 0 && x.EventId >= 0 &&
            x.Channel is "System" or "Application" && Text(x.Provider, 256) &&
            x.Level is "Warning" or "Error" or "Critical" &&
            (x.TimeCreatedUtc is null || x.TimeCreatedUtc <= DateTime.UtcNow.AddMinutes(5)));
}
