/*
 * Tests whether a configured directory can be read or written, and writes detailed diagnostics to
 * the console when it can't. Paths are cleaned first. Reading is proven by listing one entry, and
 * writing by creating a uniquely named temporary file. DirectoryExists explains a false result,
 * and LogFailure builds one message with the time, process, exception and Windows identity, and
 * never throws.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace ZenbeVo.Desktop.Helpers;

internal static class EmsPathAccess
{
    /// <summary>
    /// Trims the ends and removes tabs, carriage returns and line feeds anywhere in the path. Null
    /// or empty input gives "".
    /// </summary>
    internal static string Clean(string path)
    {
        return string.IsNullOrEmpty(path)?string.Empty
            :path.Trim().Replace("\t",string.Empty).Replace("\n",string.Empty)
                .Replace("\r",string.Empty);
    }

    // Produces a stable canonical key for a directory path.
    internal static string NormalizeDirectory(string path)=>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(Clean(path)));

    internal static bool CanReadDirectory(string path)
    {
        var directory=Clean(path);
        if(!DirectoryExists(directory,"read directory"))
            return false;
        try
        {
            // FirstOrDefault forces at least one entry to be read, so denied access shows up here.
            // An empty directory still passes.
            Directory.EnumerateFileSystemEntries(directory).FirstOrDefault();
            return true;
        }
        catch(Exception exception)
        {
            LogFailure("enumerate directory",directory,
                "Could not list directory contents.",exception);
            return false;
        }
    }

    internal static bool CanWriteDirectory(string path)
    {
        var directory=Clean(path);
        if(!DirectoryExists(directory,"write directory"))
            return false;
        // The N-format GUID keeps concurrent checks from colliding on the same name.
        var testFile=Path.Combine(directory,$".pk_perm_check_{Guid.NewGuid():N}.tmp");
        try
        {
            // DeleteOnClose removes the file when the handle closes. Being able to create the file
            // is the proof of write access.
            using(File.Create(testFile,1,FileOptions.DeleteOnClose)) { }
            return true;
        }
        catch(Exception exception)
        {
            LogFailure("create/delete permission test file",directory,
                $"Test file: '{testFile}'.",exception);
            return false;
        }
        finally
        {
            // Removes the file if it remains. A failure here is only logged and leaves the result
            // unchanged.
            try
            {
                if(File.Exists(testFile))
                    File.Delete(testFile);
            }
            catch(Exception exception)
            {
                LogFailure("clean up permission test file",directory,
                    $"Test file: '{testFile}'.",exception);
            }
        }
    }

    // Directory.Exists suppresses actionable probe failures. Explain the real cause when
    // the terminal process sees a file at the configured path or cannot query it at all.
    internal static bool DirectoryExists(string path,string operation)
    {
        if(Directory.Exists(path))
            return true;
        try
        {
            // The attributes tell a file at the path apart from a directory that Directory.Exists
            // could not see.
            var attributes=File.GetAttributes(path);
            LogFailure(operation,path,(attributes&FileAttributes.Directory)==0
                ?"Path refers to a file, not a directory."
                :"Directory.Exists returned false; the attributes probe subsequently succeeded.");
        }
        catch(Exception exception)
        {
            LogFailure(operation,path,
                "Directory.Exists returned false; attributes probe failed.",exception);
        }
        return false;
    }

    internal static void LogFailure(string operation,string path,
        string reason,Exception exception=null)
    {
        // Every failure is caught, so diagnostics never throw into callers.
        try
        {
            var message=$"{DateTimeOffset.Now:O} [EMS-PATH] Operation='{operation}', " +
                $"Path='{path}', ProcessId={Environment.ProcessId}. {reason}";
            // HResult prints as eight hex digits; for example, -1 gives 0xFFFFFFFF.
            if(exception is not null)
                message+=$" HResult=0x{exception.HResult:X8}{Environment.NewLine}{exception}";
            try
            {
                // Any failure here, such as running outside Windows, is added to the message
                // rather than dropping it.
                using var identity=WindowsIdentity.GetCurrent();
                var administrator=new WindowsPrincipal(identity)
                    .IsInRole(WindowsBuiltInRole.Administrator);
                var drives=string.Join(", ",Directory.GetLogicalDrives());
                message+=$"{Environment.NewLine}User='{identity.Name}', " +
                    $"Administrator={administrator}, VisibleDrives='{drives}'.";
            }
            catch(Exception identityFailure)
            {
                message+=$"{Environment.NewLine}Could not collect Windows context: {identityFailure}";
            }
            // Written to the console, which after redirection also lands in the log.
            Console.WriteLine(message);
        }
        catch(Exception logFailure)
        {
            Console.WriteLine($"[EMS-PATH] Could not record path diagnostic: {logFailure}");
        }
    }
}
