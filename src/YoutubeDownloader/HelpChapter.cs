namespace YoutubeDownloader;

/// <summary>One option described in the help.</summary>
internal sealed record HelpTip(string Title, string Body, string Icon);

/// <summary>One numbered chapter of the help.</summary>
/// <param name="Intro">a few words about what the form is for</param>
internal sealed record HelpChapter(string Number, string Title, string Intro, string Icon,
    Color Accent, params HelpTip[] Tips);
