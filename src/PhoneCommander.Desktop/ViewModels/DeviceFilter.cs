namespace PhoneCommander.Desktop.ViewModels;

/// <summary>Which files the phone pane shows.</summary>
public enum DeviceFilter
{
    All,
    Photo,
    Video
}

/// <summary>One progress report of a long operation: a line of text and the overall percent.</summary>
public sealed record ProgressInfo(string Text, double Percent);
