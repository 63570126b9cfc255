namespace Lanvino;

/// <summary>Where a trace is shown: the Explorer, or the basic side pane when WebView2 is missing.</summary>
public interface ILanvinoPane
{
    void ShowTrace(string traceJson, string status, string direction);
}
