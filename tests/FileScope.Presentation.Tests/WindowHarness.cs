/*
 * What the window gives MainViewModel, in miniature: a UI thread whose posted work (progress and
 * the continuations after each run) waits in a queue until the test runs it, the three UI
 * services as recording doubles, and a folder of its own for the files a test writes.
 */
using System.Collections.Concurrent;
using System.Text;
using FileScope.Presentation.Services;
using FileScope.Presentation.ViewModels;
using FileScope.Windows;

namespace FileScope.Presentation.Tests;

internal sealed class WindowHarness : IDisposable
{
    private readonly SynchronizationContext? _previous = SynchronizationContext.Current;
    private readonly QueueContext _context = new();

    /// <summary>Makes this thread the UI thread and builds the view model over the inspector, by default the program's.</summary>
    public WindowHarness(IFileInspector? inspector = null)
    {
        SynchronizationContext.SetSynchronizationContext(_context);
        Folder = Directory.CreateTempSubdirectory("filescope-").FullName;
        ViewModel = new MainViewModel(
            inspector ?? WindowsFileInspector.Create(), Clipboard, Picker, Shell, TimeProvider.System);
    }

    public static byte[] Pdf => Encoding.ASCII.GetBytes("%PDF-1.7\n1 0 obj\n<<>>\nendobj\n");

    public string Folder { get; }

    public MainViewModel ViewModel { get; }

    public ClipboardDouble Clipboard { get; } = new();

    public PickerDouble Picker { get; } = new();

    public ShellDouble Shell { get; } = new();

    /// <summary>Writes a file into the folder and returns its full path.</summary>
    public string Write(string name, byte[] content)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>Runs posted work until the run in flight, if any, has shown its result.</summary>
    public void Settle() => RunUntil(() => !ViewModel.IsInspecting);

    /// <summary>Runs posted work until the task ends, and rethrows what it threw.</summary>
    public void Finish(Task task)
    {
        RunUntil(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    /// <summary>Runs the next piece of posted work, waiting for it to arrive.</summary>
    public void RunNext()
    {
        Assert.True(_context.Queue.TryTake(out var work, TimeSpan.FromSeconds(30)), "Nothing was posted to the UI thread.");
        work();
    }

    public void Dispose()
    {
        ViewModel.Dispose();
        SynchronizationContext.SetSynchronizationContext(_previous);
        Directory.Delete(Folder, recursive: true);
    }

    private void RunUntil(Func<bool> done)
    {
        while (!done())
        {
            RunNext();
        }
    }

    /// <summary>Queues every post for the test to run on its own thread.</summary>
    private sealed class QueueContext : SynchronizationContext
    {
        public BlockingCollection<Action> Queue { get; } = new();

        public override void Post(SendOrPostCallback d, object? state) => Queue.Add(() => d(state));
    }
}

internal sealed class ClipboardDouble : IClipboardService
{
    public bool Accepts { get; set; } = true;

    public List<string> Texts { get; } = [];

    public bool TrySetText(string text)
    {
        if (Accepts)
        {
            Texts.Add(text);
        }

        return Accepts;
    }
}

internal sealed class PickerDouble : IFilePickerService
{
    public string? Answer { get; set; }

    public List<string?> StartFolders { get; } = [];

    public string? PickFile(string? initialDirectory)
    {
        StartFolders.Add(initialDirectory);
        return Answer;
    }
}

internal sealed class ShellDouble : IShellService
{
    public bool Opens { get; set; } = true;

    public List<string> Shown { get; } = [];

    public Task<bool> ShowInFolderAsync(string path)
    {
        Shown.Add(path);
        return Task.FromResult(Opens);
    }
}
