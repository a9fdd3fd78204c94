namespace ValdaTec.Scenery;

/// <summary>Код сбоя установки сцены. Сырые сообщения идут в журнал, не в интерфейс.</summary>
public static class SceneryError
{
    public const string NoSimPath = "no_sim_path";
    public const string UnsupportedSim = "unsupported_sim";
    public const string SimMismatch = "sim_mismatch";
    public const string NoAccess = "no_access";             // нет прав на запись
    public const string DiskFull = "disk_full";             // место на диске кончилось
    public const string DownloadFailed = "download_failed"; // обрыв, неразрешённый хост, плохой ответ сервера
    public const string LinkExpired = "link_expired";       // 401/403 или страница вместо архива
    public const string BadArchive = "bad_archive";
    public const string NoPackage = "no_package";
    public const string Cancelled = "cancelled";
    public const string Failed = "failed";                  // прочее — подробности в журнале

    /// <summary>
    /// The complete set of codes the interface can receive; a new constant must be added here too.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [NoSimPath, UnsupportedSim, SimMismatch, NoAccess, DiskFull, DownloadFailed, LinkExpired, BadArchive, NoPackage, Cancelled, Failed];

    // Коды Win32→HRESULT: 0x80070027 (ERROR_HANDLE_DISK_FULL), 0x80070070 (ERROR_DISK_FULL).
    private const int HandleDiskFullHr = unchecked((int)0x80070027);
    private const int DiskFullHr = unchecked((int)0x80070070);

    /// <summary>
    /// Ordering matters: a SceneryInstallException keeps its own code, and only raw system
    /// exceptions are classified.
    /// </summary>
    public static string Classify(Exception ex) => ex switch
    {
        SceneryInstallException e => e.Code,
        UnauthorizedAccessException => NoAccess,
        IOException io when io.HResult == HandleDiskFullHr || io.HResult == DiskFullHr => DiskFull,
        _ => Failed,
    };
}

/// <summary>Сбой с кодом для UI; <see cref="System.Exception.Message"/> — для журнала.</summary>
public sealed class SceneryInstallException(string code, string message, Exception? inner = null) : Exception(message, inner)
{
    public string Code { get; } = code;
}
