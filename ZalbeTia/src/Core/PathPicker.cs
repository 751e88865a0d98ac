/*
 * Runs one native picker as the whole application. Open installs a tiny invisible window as the
 * main window, and once that window opens it shows a file or folder dialog chosen by Kind,
 * starting at the folder derived from Start. The picked local path, or null on cancel, is
 * serialized as a JSON string into a new file at Result. The app then shuts down with exit code 0,
 * or prints the error and exits with 1 when any step fails.
 */
using System.IO;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using ZalbeTia.Core;

namespace ZalbeTia.Core;

// The path picker the commands share: one kind of dialog, with the Kind
// decided by who called it. The chosen path is written to Result as JSON,
// null when the dialog was cancelled.
sealed record PathPicker(string Kind, string Start, string Result)
{
    // The kinds the picker can open.
    internal static bool Supports(string kind) =>
        kind == "source-file" || kind == "source-folder"
        || kind == "target-folder" || kind == "lut-file";

    // The folder to open the dialog in: the path itself when it is a folder,
    // otherwise its parent. Nothing when there is none or the path is unusable.
    internal static async Task<IStorageFolder> StartFolder(IStorageProvider storage, string path)
    {
        try
        {
            // The filesystem check runs on a worker thread. For a file such as C:\a\b.txt it
            // yields C:\a even when the file does not exist, while a drive root has no parent and
            // gives no start folder.
            var folder = await Task.Run(() => Directory.Exists(path) ? path : Path.GetDirectoryName(path));
            return string.IsNullOrEmpty(folder) ? null : await storage.TryGetFolderFromPathAsync(folder);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { return null; }
    }

    internal void Open(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // The dialog is owned by an invisible window, and the application
        // ends only when the picker shuts it down explicitly.
        var owner = new Window { Width = 32, Height = 32, Opacity = 0, ShowInTaskbar = false, Topmost = true, WindowDecorations = WindowDecorations.None, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        desktop.MainWindow = owner;
        owner.Opened += async (_, _) =>
        {
            try
            {
                var storage = owner.StorageProvider;
                using var start = await StartFolder(storage, Start);
                string result;
                if (Kind is "source-file" or "lut-file")
                {
                    var lut = Kind == "lut-file";
                    var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
                    {
                        Title = Lang.T(lut ? "Файлы LUT" : "Один файл как источник"),
                        SuggestedStartLocation = start,
                        FileTypeFilter = lut ? [new FilePickerFileType("LUT") { Patterns = ["*.cube", "*.3dl", "*.lut"] }] : null,
                    });
                    var file = picked.Count > 0 ? picked[0] : null;
                    using var _ = file;
                    // TryGetLocalPath gives null for an item without a local path, and that is
                    // written the same way as a cancel.
                    result = file is null ? null : file.TryGetLocalPath();
                }
                else
                {
                    var picked = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
                    {
                        Title = Lang.T(Kind == "source-folder" ? "Папка-источник" : "Папка назначения"),
                        SuggestedStartLocation = start,
                    });
                    var folder = picked.Count > 0 ? picked[0] : null;
                    using var _ = folder;
                    result = folder is null ? null : folder.TryGetLocalPath();
                }
                // CreateNew fails when Result already exists, so an earlier answer is never
                // overwritten; that failure reaches the catch and exits with 1.
                using (var stream = File.Open(Result, FileMode.CreateNew, FileAccess.Write))
                {
                    JsonSerializer.Serialize(stream, result);
                }
                desktop.Shutdown(0);
            }
            catch (Exception failure)
            {
                Console.Error.WriteLine(failure.Message);
                desktop.Shutdown(1);
            }
        };
    }
}
