/*
 * Downloads an archive over HTTPS into a file, following redirects by hand so that every hop is
 * checked against the host allow-list, and resuming with a Range request after a break.
 * DownloadAsync owns the file stream, the cookie container and the overall deadline, and calls
 * FetchAsync for each attempt. FetchAsync sends the request, stores cookies, follows a limited
 * number of redirects and rejects error statuses and HTML pages. The body is copied in chunks,
 * each read under an idle timeout, and progress is reported after each write. IsBreak decides
 * which failures lead to a resume and which end the download.
 */
using System.Net;
using System.Net.Http.Headers;

namespace ValdaTec.Scenery;

/// <summary>Скачивание установочного архива с обрывом, докачкой и проверкой редиректов.
/// Соединение — <see cref="SocketsHttpHandler"/> без автоматических редиректов и без собственных cookies.</summary>
public sealed class SceneryDownloader
{
    /// <summary>Таймауты: ожидание заголовков, молчание потока, вся закачка целиком.</summary>
    public sealed record Options(TimeSpan HeadersTimeout, TimeSpan Idle, TimeSpan Overall)
    {
        /// <summary>
        /// Defaults: 60 s for headers, 60 s of silence per read, 8 h for the whole download.
        /// </summary>
        public static readonly Options Default = new(TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60), TimeSpan.FromHours(8));
    }

    /// <summary>
    /// Checked before each hop, with hop starting at 0, so five redirects are followed and a sixth
    /// throws.
    /// </summary>
    private const int MaxRedirects = 5;
    /// <summary>
    /// The catch filter allows resumes while the count is below 2, so one download makes at most
    /// three attempts.
    /// </summary>
    private const int MaxResumes = 2;
    private readonly HttpMessageInvoker _http;
    private readonly Options _opts;

    public SceneryDownloader(HttpMessageHandler? handler = null, Options? opts = null)
    {
        // Decompression stays off so the written bytes match the Content-Length and Content-Range
        // offsets the server reports. A handler passed in by the caller is used as is, with its
        // own redirect and cookie settings.
        var h = handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false, UseCookies = false, ConnectTimeout = TimeSpan.FromSeconds(20),
            AutomaticDecompression = DecompressionMethods.None,
        };
        // The invoker disposes only a handler it created itself.
        _http = new HttpMessageInvoker(h, disposeHandler: handler == null);
        _opts = opts ?? Options.Default;
    }

    /// <summary>
    /// IsAllowed compares against these names ignoring case, and also requires https and no user
    /// info in the address.
    /// </summary>
    internal static readonly string[] AllowedHosts = ["downloads.example"];

    /// <summary>Только https и только разрешённый хост. Отсекаем ДО пути на диске — тихий
    /// <c>file://</c> под видом архива, подмена https на http.</summary>
    internal static bool IsAllowed(Uri u) =>
        u.Scheme == Uri.UriSchemeHttps && u.UserInfo.Length == 0 &&
        AllowedHosts.Any(h => string.Equals(u.Host, h, StringComparison.OrdinalIgnoreCase));

    /// <summary>Адрес для журнала: без запроса и якоря.</summary>
    public static string ForLog(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.GetLeftPart(UriPartial.Path) : "(адрес не разобран)";

    /// <summary>Качает <paramref name="url"/> в <paramref name="path"/>; <paramref name="onHeaders"/> и
    /// <paramref name="progress"/> — наблюдатели после записи на диск. Обрыв без отмены <paramref name="ct"/>,
    /// когда что-то уже записано, — докачка с Range (не больше двух раз). Вернуть: байт записано.</summary>
    public async Task<long> DownloadAsync(string url, string path, Action<long?>? onHeaders, Action<long, long?>? progress, CancellationToken ct)
    {
        // The start address passes the same check that FetchAsync applies to every redirect
        // target.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var start) || !IsAllowed(start))
            throw new SceneryInstallException(SceneryError.DownloadFailed, "ссылка на архив не с разрешённого хоста");
        // Kept for the whole call, so cookies set during the first redirect chain are also sent on
        // resume requests.
        var cookies = new CookieContainer();
        // Fires on the caller's token or after Options.Overall; the outer catch tells the two
        // apart by checking ct.
        using var overall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            overall.CancelAfter(_opts.Overall);
            long written = 0;
            long? total = null;
            var current = start;
            var resumes = 0;
            // FileMode.Create empties any existing file. The stream stays open across attempts, so
            // resumed bytes continue at Position == written.
            await using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);
            while (true)
            {
                HttpResponseMessage? resp = null;
                try
                {
                    (resp, var final) = await FetchAsync(current, cookies, written > 0 ? written : null, overall.Token);
                    var code = (int)resp.StatusCode;
                    // The server ignored Range and sent the whole file again, so writing restarts
                    // from zero. For example, with 40 MB already written, a 200 empties the file
                    // and resets written to 0.
                    if (written > 0 && code == 200)
                    {
                        written = 0;
                        file.SetLength(0);
                        file.Position = 0;
                    }
                    else if (written > 0 && code == 206)
                    {
                        // A 206 must start exactly at written. With written = 1000, a
                        // Content-Range starting at 1000 is accepted, while a missing range (null)
                        // is rejected.
                        var from = resp.Content.Headers.ContentRange?.From;
                        if (from != written)
                            throw new SceneryInstallException(SceneryError.DownloadFailed, $"докачка не с того места: {from} вместо {written}");
                    }
                    // Total is taken only from the first response, so onHeaders fires once. For a
                    // 206 it is the full length from Content-Range; it may stay null when the size
                    // is unknown.
                    if (total == null)
                    {
                        total = code == 206 ? resp.Content.Headers.ContentRange?.Length : resp.Content.Headers.ContentLength;
                        onHeaders?.Invoke(total);
                    }
                    // A resume then goes straight to the final address and does not repeat the
                    // redirect chain.
                    current = final;

                    await using var body = await resp.Content.ReadAsStreamAsync(overall.Token);
                    var buf = new byte[131072];
                    while (true)
                    {
                        int n;
                        // Each read gets its own linked source. Silence turns into a
                        // TimeoutException, which IsBreak counts as a break; an overall
                        // cancellation passes through unchanged.
                        using (var idle = CancellationTokenSource.CreateLinkedTokenSource(overall.Token))
                        {
                            idle.CancelAfter(_opts.Idle);
                            try { n = await body.ReadAsync(buf, idle.Token); }
                            catch (OperationCanceledException) when (!overall.IsCancellationRequested)
                            { throw new TimeoutException($"нет данных {(int)_opts.Idle.TotalSeconds} с"); }
                        }
                        // A zero-length read means the end of the body.
                        if (n == 0) break;
                        try { await file.WriteAsync(buf.AsMemory(0, n), overall.Token); }
                        catch (IOException x)
                        {
                            // Wrapping in SceneryInstallException keeps write failures out of
                            // IsBreak, so a full disk is never retried.
                            throw new SceneryInstallException(
                                SceneryError.Classify(x) == SceneryError.DiskFull ? SceneryError.DiskFull : SceneryError.Failed,
                                "запись архива на диск: " + x.Message, x);
                        }
                        written += n;
                        progress?.Invoke(written, total);
                    }
                    // A short body with a known size raises IOException, which counts as a break
                    // and can be resumed.
                    if (total is { } t && written < t)
                        throw new IOException($"файл оборвался: {written} из {t} байт");
                    await file.FlushAsync(overall.Token);
                    return written;
                }
                catch (Exception ex) when (IsBreak(ex) && !overall.IsCancellationRequested && written > 0 && resumes < MaxResumes)
                {
                    // The loop then sends a new request with Range starting at written.
                    resumes++;
                }
                finally
                {
                    // Each attempt's response is disposed, including those that end in an
                    // exception.
                    resp?.Dispose();
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new SceneryInstallException(SceneryError.DownloadFailed, $"закачка дольше {(int)_opts.Overall.TotalHours} ч"); }
        catch (Exception ex) when (IsBreak(ex))
        { throw new SceneryInstallException(SceneryError.DownloadFailed, "обрыв закачки: " + ex.Message, ex); }
    }

    /// <summary>Обрыв связи и замолчавший поток — оба повод докачать. Своя ошибка при отмене — нет: та
    /// идёт в <c>ct</c>, выше по цепочке.</summary>
    private static bool IsBreak(Exception ex) =>
        (ex is HttpRequestException or IOException or TimeoutException) && ex is not SceneryInstallException;

    /// <returns>заголовки ответа и конечный адрес после редиректов.</returns>
    private async Task<(HttpResponseMessage Resp, Uri Url)> FetchAsync(Uri url, CookieContainer? cookies, long? rangeFrom, CancellationToken ct)
    {
        var hop = 0;
        while (true)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // cookies is used without a null check; DownloadAsync always passes one.
            var c = cookies!.GetCookieHeader(url);
            if (c.Length > 0) req.Headers.TryAddWithoutValidation("Cookie", c);
            // Open-ended range: from rangeFrom to the end of the file.
            if (rangeFrom != null) req.Headers.Range = new RangeHeaderValue(rangeFrom.Value, null);
            req.Headers.UserAgent.ParseAdd("AirVirtuaTracker/" + Update.TrackerVersion.CurrentString);
            // Covers only the wait for SendAsync; body reads are timed separately in
            // DownloadAsync.
            using var headers = CancellationTokenSource.CreateLinkedTokenSource(ct);
            headers.CancelAfter(_opts.HeadersTimeout);
            HttpResponseMessage resp;
            try { resp = await _http.SendAsync(req, headers.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw new TimeoutException($"сервер архива не ответил за {(int)_opts.HeadersTimeout.TotalSeconds} с"); }

            // Cookies are stored against this hop's address, and malformed ones are skipped.
            if (resp.Headers.TryGetValues("Set-Cookie", out var sc))
                foreach (var h in sc) try { cookies!.SetCookies(url, h); } catch (CookieException) { }

            var code = (int)resp.StatusCode;
            // A 3xx without Location falls through to the status check and fails as
            // DownloadFailed.
            if (code is >= 300 and <= 399 && resp.Headers.Location is { } loc)
            {
                resp.Dispose();
                if (hop >= MaxRedirects) throw new SceneryInstallException(SceneryError.DownloadFailed, "слишком много редиректов");
                // Следующий адрес — тот же барьер: редирект, уходящий с разрешённого хоста, останавливает
                if (!Uri.TryCreate(url, loc, out var next) || !IsAllowed(next))
                    throw new SceneryInstallException(SceneryError.DownloadFailed, "редирект уводит с разрешённого хоста");
                // A relative Location is resolved against the current hop's address.
                url = next;
                hop++;
                continue;
            }
            // 401 and 403 map to LinkExpired, not DownloadFailed.
            if (code is 401 or 403) { resp.Dispose(); throw new SceneryInstallException(SceneryError.LinkExpired, $"архив ответил {code}"); }
            if (code is not (200 or 206)) { resp.Dispose(); throw new SceneryInstallException(SceneryError.DownloadFailed, $"архив ответил {code}"); }
            // An HTML page in place of the archive also means LinkExpired. A response with no
            // content type is accepted.
            if (resp.Content.Headers.ContentType?.MediaType is { } mt &&
                (mt.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) ||
                 mt.StartsWith("application/xhtml", StringComparison.OrdinalIgnoreCase)))
            { resp.Dispose(); throw new SceneryInstallException(SceneryError.LinkExpired, "вместо архива пришла страница"); }
            return (resp, url);
        }
    }
}
