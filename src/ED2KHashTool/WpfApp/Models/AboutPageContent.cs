/*
 * Data for the About page and its release notes. Every property is required and init-only, so each
 * one must be set when the object is created and cannot change afterwards. Versions and release
 * dates are plain display strings.
 */
namespace ED2KHashTool.WpfApp.Models;

public sealed class AboutPageContent
{
    public required string ProductName { get; init; }

    public required string Eyebrow { get; init; }

    public required string Summary { get; init; }

    public required string TechnicalStack { get; init; }

    public required string[] StoryParagraphs { get; init; }

    public required AboutReleaseNote[] ReleaseNotes { get; init; }
}

public sealed class AboutReleaseNote
{
    public required string Version { get; init; }

    public required string ReleaseDate { get; init; }

    public required string Title { get; init; }

    public required string Summary { get; init; }
}
