/*
 * Applies NativeLibraryPolicy before anything else, maps Ctrl+C to a cancellation token, and runs
 * FileScopeApp with the real console and a Windows inspector factory. Its return value becomes the
 * process exit code, and any exception that escapes is printed escaped and returns 1.
 */
using System.Reflection;
using System.Text;
using FileScope.Cli;
using FileScope.Core;
using FileScope.Windows;

NativeLibraryPolicy.RestrictToSystem32();

if (OperatingSystem.IsWindows() && !Console.IsOutputRedirected && !Console.IsErrorRedirected)
{
    // Only changed on Windows, whose console takes UTF-16 (a terminal elsewhere takes the default
    // UTF-8), and only when neither stream is redirected, so piped or file output keeps the default
    // encoding.
    Console.OutputEncoding = new UnicodeEncoding(bigEndian: false, byteOrderMark: false);
}

using var cancellation = new CancellationTokenSource();
Console.CancelKeyPress += (_, eventArgs) =>
{
    // Setting Cancel keeps the process alive, so the token can stop the inspection and RunAsync
    // can return 130.
    eventArgs.Cancel = true;
    cancellation.Cancel();
};

try
{
    return await FileScopeApp.RunAsync(
        args,
        Console.Out,
        Console.Error,
        () => WindowsFileInspector.Create(null),
        InformationalVersion(),
        TimeZoneInfo.Local,
        cancellation.Token);
}
catch (Exception exception)
{
    await Console.Error.WriteLineAsync("filescope: internal error: " + exception.GetType().Name + ": " + DisplayText.Escape(exception.Message, 1024));
    return 1;
}

// Keeps only the text before '+', so 'a+b' prints as 'a'.
static string InformationalVersion()
    => typeof(FileScopeApp).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0]
        ?? "0.0.0";
