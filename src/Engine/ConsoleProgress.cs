namespace PridaRio.Engine;

/// <summary>
/// IProgress sink for headless (console) operations — writes lines to stdout
/// synchronously, in order.
/// </summary>
internal sealed class ConsoleProgress : IProgress<string>
{
    /// <summary>
    /// Writes on the calling thread, unlike Progress&lt;T&gt;, which posts to a captured context.
    /// </summary>
    public void Report(string value) => Console.WriteLine(value);
}
