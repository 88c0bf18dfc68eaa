namespace FastFolder.Core;

/// One heading of the usage terms and its text.
public sealed record UsageTermsSection(string Heading, string Text);

/// <summary>
/// The terms shown before the first delete and from Help. Acceptance is stored as the version
/// agreed to, so a new version asks again.
/// </summary>
public static class UsageTerms
{
    public const int Version = 1;

    public const string Preamble =
        "FastFolder measures folders and drives, and can delete what you choose to clean up.";

    public static readonly IReadOnlyList<UsageTermsSection> Sections = new[]
    {
        new UsageTermsSection("Deleting is permanent",
            "What FastFolder deletes does not go to the Recycle Bin and cannot be restored. Each " +
            "cleanup is your own choice, made after FastFolder has shown what it would remove."),
        new UsageTermsSection("No warranty",
            "FastFolder is provided as it is, without warranty of any kind. You use it at your own " +
            "risk, and nobody who made it is liable for data that is lost."),
        new UsageTermsSection("Usage reports",
            "When usage reports are on, FastFolder tells the update server the version it runs, " +
            "and nothing that names you or this PC. Turn them off in Help at any time."),
    };

    public static bool IsAccepted(Settings settings) => settings.TermsAcceptedVersion == Version;
}
