using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Platform.Storage;

namespace MelteFen.Mac.Tests;

// Headless Avalonia has no file picker and its storage interfaces are closed to user code: a runtime proxy
// stands in for the picker and hands the app the file the user "chooses" (Next; null: the user cancels).
public class Picker : DispatchProxy, IStorageProviderFactory
{
    /// <summary>
    /// Next is used by the next open or save call and then reset to null, so a later call cancels
    /// unless the test sets it again.
    /// </summary>
    internal static string? Next;
    string? path;

    public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, Picker>();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // Each picked file is a new proxy carrying its own path, which the file members below
        // read.
        IStorageFile? Take() { var file = Create<IStorageFile, Picker>(); ((Picker)(object)file).path = Next; Next = null; return ((Picker)(object)file).path is null ? null : file; }
        // Any member the app uses that is not listed throws, naming the member.
        return method!.Name switch
        {
            "get_CanOpen" or "get_CanSave" => true,
            "SaveFilePickerAsync" => Task.FromResult(Take()),
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Take() is { } file ? [file] : []),
            "get_Name" => Path.GetFileName(path),
            "get_Path" => new Uri(path!),
            "OpenWriteAsync" => Task.FromResult<Stream>(File.Open(path!, FileMode.OpenOrCreate)),
            "Dispose" => null,
            _ => throw new NotSupportedException(method.Name)
        };
    }
}
