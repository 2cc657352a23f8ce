using System.Globalization;
using System.Text;
using Microsoft.AspNetCore.Hosting;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Logger;

/// <summary>
/// Writes the plugin's debug log file (under App_Data), and reads or clears it for the admin page.
/// </summary>
public class ZENDATRALogger
{
    #region Fields

    protected static readonly SemaphoreSlim _fileLock = new(1, 1);
    protected readonly string _filePath;

    #endregion

    #region Ctor

    public ZENDATRALogger(IWebHostEnvironment webHostEnvironment)
    {
        _filePath = Path.Combine(webHostEnvironment.ContentRootPath, "App_Data", PrestashopMigrationDefaults.SystemName + ".log");
    }

    #endregion

    #region Methods

    /// <summary>Appends one time-stamped line to the log file.</summary>
    public async Task LogMessageAsync(string message)
    {
        await _fileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            var line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine;
            await File.AppendAllTextAsync(_filePath, line, Encoding.UTF8);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>Empties the log file; returns the error text, empty on success.</summary>
    public async Task<string> ClearLogFileAsync()
    {
        await _fileLock.WaitAsync();
        try
        {
            if (File.Exists(_filePath))
                await File.WriteAllTextAsync(_filePath, string.Empty);
            return string.Empty;
        }
        catch (IOException exception)
        {
            return exception.Message;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>Reads the log file; null bytes and an empty error when there is no file.</summary>
    public async Task<(byte[] bytes, string error)> ReadAllBytesAsync()
    {
        await _fileLock.WaitAsync();
        try
        {
            if (!File.Exists(_filePath))
                return (null, string.Empty);
            return (await File.ReadAllBytesAsync(_filePath), string.Empty);
        }
        catch (IOException exception)
        {
            return (null, exception.Message);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>Gets the log file's name.</summary>
    public string GetFileName() => Path.GetFileName(_filePath);

    #endregion
}
