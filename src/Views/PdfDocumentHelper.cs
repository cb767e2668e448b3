using System.Diagnostics;
using System.Windows;
using ZenbeVo.Desktop.Helpers;

namespace ZenbeVo.Desktop.Views;

/// <summary>
/// Saves the PDFs that the server returns into the program's folder under the temp folder, and
/// opens them in the default viewer.
/// </summary>
public static class PdfDocumentHelper
{
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "ZenbeVo");

    /// <summary>Writes the PDF and returns its path; a file of the same name is replaced.</summary>
    public static string Save(byte[] bytes, string fileName)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, fileName);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public static void Open(string path)
    {
        using var _ = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>Says where the PDF was saved and opens it when the user says yes.</summary>
    public static void PromptAfterSave(Window? owner, string path)
    {
        var message = Loc.Format("ms_pdf_saved_open", "The PDF was saved to:\n{0}\n\nDo you want to open it?", path);
        var title = Loc.Get("tt_pdf_saved", "PDF saved");
        var answer = owner is null
            ? MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Information)
            : MessageBox.Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (answer == MessageBoxResult.Yes)
        {
            Open(path);
        }
    }
}
