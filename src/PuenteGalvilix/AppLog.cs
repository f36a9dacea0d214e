/*
 * Appends timestamped, leveled lines to one file per local day under the program's logs folder.
 * Info, Warn and Error all pass through a single locked writer.
 */
namespace PuenteGalvilix;

/// Log diario en LogsDir/puente-yyyyMMdd.log (lo abre VER LOGS).
internal sealed class AppLog
{
    private readonly object _lock = new();

    public void Info(string msg) => Write("INFO", msg);
    public void Warn(string msg) => Write("WARN", msg);
    public void Error(string msg) => Write("ERROR", msg);

    private void Write(string level, string msg)
    {
        var now = DateTime.Now;
        // The lock keeps lines written from several threads, such as the frpc output handlers,
        // from interleaving. Any disk failure is swallowed, so logging never throws.
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(ConfigStore.LogsDir);
                File.AppendAllText(Path.Combine(ConfigStore.LogsDir, $"puente-{now:yyyyMMdd}.log"),
                    $"{now:yyyy-MM-dd HH:mm:ss} [{level}] {msg}{Environment.NewLine}");
            }
            catch { /* sin disco no hay log */ }
        }
    }
}
