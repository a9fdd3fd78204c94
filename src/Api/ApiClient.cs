/*
 * Wraps the backend HTTP API for the tracker. Each call builds a request through Build, which adds
 * the base URL, API key, locale and tracker version, then sends it through SendAsync or
 * SendRawAsync. SendRawAsync records, in a static link status shared across threads, whether the
 * server answered below 500 or failed at the transport. A timeout the caller did not cancel
 * becomes ServerUnreachableException, and a non-success response becomes ApiException with the
 * status plus the message and code parsed from the JSON body. Base URL, key and an authentication
 * generation counter share one lock; Configure advances the counter whenever either changes, so
 * work spanning an await can detect an account switch.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ValdaTec.Config;
using ValdaTec.Localization;
using ValdaTec.Update;

namespace ValdaTec.Api;

/// <summary>Тонкий клиент HTTP API бэкенда.</summary>
public sealed class ApiClient
    {
        /// <summary>Заголовок версии трекера на каждом REST-вызове.</summary>
        internal const string VersionHeader = "X-Tracker-Version";

        /// <summary>The socket lifetime is finite by design: two minutes keeps telemetry mostly on
        /// reused sockets; connection attempts give up after 15 seconds.</summary>
        internal static SocketsHttpHandler CreateHandler() =>
            new() { PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                    ConnectTimeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Transport for every call. The public constructor gives it a pooled handler from
        /// CreateHandler; the internal constructor accepts an injected client.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Guards _baseUrl, _apiKey, _authenticationGeneration and _verifiedOwnerId together, so a
        /// request built under it pairs a URL with the key from the same Configure call.
        /// </summary>
        private readonly object _authGate = new();
        /// <summary>
        /// Incremented by Configure only when the URL or key really changes. Callers capture it
        /// before an await and compare it afterwards: for example, 3 is captured, a new key makes
        /// it 4, and the comparison fails.
        /// </summary>
        long _authenticationGeneration;
        /// <summary>
        /// Owner id from the last GetMeAsync that finished under the current generation. It is
        /// reset to null whenever the generation advances.
        /// </summary>
        string? _verifiedOwnerId;
        string _baseUrl = AppConfig.DefaultApiBaseUrl;
        /// <summary>
        /// Empty means no key. Build then sends no X-API-Key header, and WithRecoveryAnchorKey
        /// throws before doing anything.
        /// </summary>
        private string _apiKey = "";
        private string _language = Loc.Language; // X-Locale на каждом исходящем запросе

        public ApiClient() : this(new HttpClient(CreateHandler())) { }

        /// <summary>Внедрение транспорта.</summary>
        internal ApiClient(HttpClient http) => _http = http;

        /// <summary>
        /// Each getter takes the lock, so readers on other threads see the values from the latest
        /// Configure.
        /// </summary>
        internal string BaseUrl { get { lock (_authGate) return _baseUrl; } }
        internal long AuthenticationGeneration { get { lock (_authGate) return _authenticationGeneration; } }
        internal string? VerifiedOwnerId { get { lock (_authGate) return _verifiedOwnerId; } }

        /// <summary>
        /// Derives a secret as HMAC-SHA256 of a fixed label, keyed with the UTF-8 API key, and
        /// passes it to action. Action's result is returned only if the authentication generation
        /// is unchanged afterwards. Both byte arrays are zeroed in finally, so action must not keep
        /// the array it receives.
        /// </summary>
        internal T WithRecoveryAnchorKey<T>(Func<byte[], T> action) {
            byte[] key; long generation;
            lock (_authGate) {
                // With no configured key there is nothing to derive from, so the call fails before
                // action runs.
                if (_apiKey.Length == 0) throw new InvalidOperationException("Recovery credentials are unavailable");
                key = Encoding.UTF8.GetBytes(_apiKey);
                // Key bytes and generation are copied under one lock, so they come from the same
                // configuration.
                generation = _authenticationGeneration;
            }
            byte[]? anchor = null;
            try {
                anchor = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes("CybeDex/recovery-anchor/v1"));
                var result = action(anchor);
                // If Configure switched the account while action ran, the result was computed for
                // the old key, so it is discarded by throwing.
                if (AuthenticationGeneration != generation) throw new InvalidOperationException("Account changed during recovery");
                return result;
            } finally {
                // Runs on success and on every exception, including the generation mismatch above.
                CryptographicOperations.ZeroMemory(key);
                if (anchor != null) CryptographicOperations.ZeroMemory(anchor);
            }
        }

        /// <summary>
        /// Normalizes before comparing. Trailing slashes are trimmed so Build can append paths that
        /// start with '/', and the key is trimmed of whitespace. For example, "/api//" becomes
        /// "/api".
        /// </summary>
        public void Configure(string baseUrl, string apiKey)
        {
            var normalizedUrl = baseUrl.TrimEnd('/');
            var normalizedKey = apiKey.Trim();
            lock (_authGate) {
                // Only a real change advances the generation and forgets the verified owner.
                // Applying the same settings again leaves in-flight recovery and owner checks
                // valid.
                if (_baseUrl != normalizedUrl || _apiKey != normalizedKey) {
                    _authenticationGeneration++;
                    _verifiedOwnerId = null;
                }
                _baseUrl = normalizedUrl;
                _apiKey = normalizedKey;
            }
        }

        /// <summary>Обновляет язык (X-Locale) без перенастройки адреса и ключа.</summary>
        public void SetLanguage(string language) => _language = language;

        /// <summary>
        /// Reads URL and key under the lock so they come from one configuration. A null body leaves
        /// the request without content; otherwise the body is serialized by its runtime type with
        /// JsonOpts and sent as UTF-8 JSON.
        /// </summary>
        private HttpRequestMessage Build(HttpMethod method, string path, object? body = null)
        {
            HttpRequestMessage req;
            lock (_authGate) {
                req = new HttpRequestMessage(method, _baseUrl + path);
                // An empty key sends no X-API-Key header at all. PostAirportLayoutAsync uses that
                // absence to detect an unlinked tracker.
                if (_apiKey.Length > 0) req.Headers.Add("X-API-Key", _apiKey);
            }
            // Locale and version headers are sent even when no key is configured.
            req.Headers.Add("X-Locale", _language);
            req.Headers.Add(VersionHeader, TrackerVersion.CurrentString);
            // Passing body.GetType() instead of object means anonymous types and derived DTOs
            // serialize with all their own properties.
            if (body != null)
                req.Content = new ByteArrayContent(
                    JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), JsonOpts))
                {
                    Headers = { ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" } },
                };
            return req;
        }

        /// <summary>Общая отправка: неуспешный статус превращается в ApiException с сообщением
        /// и машинным кодом из тела ответа.</summary>
        private async Task<T> SendAsync<T>(HttpRequestMessage req, CancellationToken ct)
        {
            // SendRawAsync updates the link status and maps timeouts. The response is disposed
            // when this method returns.
            using var resp = await SendRawAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            // The message falls back from the body's message field, to the HTTP reason phrase, to
            // a localized generic text. The code stays null when the body has none.
            if (!resp.IsSuccessStatusCode)
                throw new ApiException((int)resp.StatusCode,
                    ExtractMessage(text) ?? resp.ReasonPhrase ?? Loc.T("err.requestFailed"),
                    ExtractCode(text));
            // Success bodies are read with JsonOpts, so property names match case-insensitively.
            return JsonSerializer.Deserialize<T>(text, JsonOpts)!;
        }

        /// <summary>Линия последней попытки. Volatile — отправки со всех потоков.</summary>
        public static ApiLink Link => (ApiLink)Volatile.Read(ref _link);
        /// <summary>
        /// Stores an ApiLink value as int so Volatile can read and write it. Because it is static,
        /// every ApiClient instance shares it.
        /// </summary>
        static int _link;
        /// <summary>
        /// Any answered status below 500 counts as healthy; a 5xx or a transport failure counts as
        /// unavailable. The last writer wins.
        /// </summary>
        static void NoteLink(bool ok) => Volatile.Write(ref _link, ok ? (int)ApiLink.Healthy : (int)ApiLink.Unavailable);
        internal static void SetLinkForTest(ApiLink link) => Volatile.Write(ref _link, (int)link);

        /// <summary>
        /// Variant for responses without a body. The response text is read only on failure, to
        /// build the ApiException.
        /// </summary>
        private async Task SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            using var resp = await SendRawAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var text = await resp.Content.ReadAsStringAsync(ct);
                throw new ApiException((int)resp.StatusCode,
                    ExtractMessage(text) ?? resp.ReasonPhrase ?? Loc.T("err.requestFailed"),
                    ExtractCode(text));
            }
        }

        /// <summary>
        /// Single sending path that keeps the link status current. The completion parameter lets a
        /// caller stream a large body by returning after the headers.
        /// </summary>
        private async Task<HttpResponseMessage> SendRawAsync(
            HttpRequestMessage req, CancellationToken ct,
            HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
        {
            try
            {
                var resp = await _http.SendAsync(req, completion, ct);
                // A 4xx still proves the server is reachable. For example, a 404 marks the link
                // healthy and a 503 marks it unavailable.
                NoteLink((int)resp.StatusCode < 500);
                return resp;
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                // If the caller's token is not cancelled, the cancellation came from HttpClient's
                // own timeout, which is reported with its length in seconds. Caller cancellation
                // passes through unchanged and leaves the link status alone.
                NoteLink(false);
                throw new ServerUnreachableException(
                    Loc.T("err.serverTimeout", ("sec", (int)_http.Timeout.TotalSeconds)), ex);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                // Network and I/O failures mark the link down but are rethrown unchanged, for
                // ApiFailure to classify.
                NoteLink(false);
                throw;
            }
        }

        /// <summary>Сообщение из ответа API ({message: "..."} или {message: [...]}).</summary>
        private static string? ExtractMessage(string body)
        {
            // Invalid JSON, a non-object root, a non-string value, or an empty message array
            // (where index 0 throws) all land in the catch and yield null.
            try
            {
                using var doc = JsonDocument.Parse(body);
                // For an array only the first element is used: {"message":["a","b"]} yields "a".
                if (doc.RootElement.TryGetProperty("message", out var m))
                    return m.ValueKind == JsonValueKind.Array
                        ? m[0].GetString() : m.GetString();
            }
            catch { }
            return null;
        }

        /// <summary>Машинный код из ответа API ({code: "..."}).</summary>
        private static string? ExtractCode(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                // Checks that the root is an object and the code is a string, so a numeric code or
                // an array body returns null rather than throwing.
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("code", out var c)
                    && c.ValueKind == JsonValueKind.String)
                    return c.GetString();
            }
            catch { }
            return null;
        }

        /// <summary>Брони пилота.</summary>
        public Task<List<BookingDto>> GetBookingsAsync(CancellationToken ct = default) =>
            SendAsync<List<BookingDto>>(Build(HttpMethod.Get, "/tracker/bookings"), ct);

        /// <summary>Local flight history, one keyset page.</summary>
        internal Task<TrackerHistoryPage> GetHistoryAsync(
            string? after, CancellationToken ct = default) =>
            SendAsync<TrackerHistoryPage>(Build(
                HttpMethod.Get,
                "/tracker/history" + (after == null ? "" : "?after=" + Uri.EscapeDataString(after))), ct);

        /// <summary>
        /// HistoryPhotoPath validates the flight before any request is built.
        /// </summary>
        internal Task<List<TrackerHistoryPhoto>> GetHistoryPhotosAsync(
            TrackerHistoryFlight flight, CancellationToken ct = default) =>
            SendAsync<List<TrackerHistoryPhoto>>(Build(HttpMethod.Get, HistoryPhotoPath(flight)), ct);

        /// <summary>Fetches the bytes of one history photo with a 512 KiB cap.</summary>
        internal async Task<byte[]> GetHistoryPhotoBytesAsync(
            TrackerHistoryFlight flight, TrackerHistoryPhoto photo, CancellationToken ct = default)
        {
            // Reapplies HttpClient.Timeout to the whole body read, because with
            // ResponseHeadersRead the client's own timeout stops at the headers. When this source
            // fires, SendRawAsync sees the token as cancelled and rethrows the cancellation
            // unchanged.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (_http.Timeout != Timeout.InfiniteTimeSpan)
                timeout.CancelAfter(_http.Timeout);
            ct = timeout.Token;
            // The photo id must parse as a Guid. It is written back in D format, so only canonical
            // hyphenated text reaches the path.
            if (!Guid.TryParse(photo.Id, out var photoId)) throw new InvalidDataException("Invalid photo id");
            using var response = await SendRawAsync(
                Build(HttpMethod.Get, $"{HistoryPhotoPath(flight)}/{photoId:D}/bytes"), ct,
                HttpCompletionOption.ResponseHeadersRead);
            // These failures carry only the generic localized message; the body is not read for a
            // message or code.
            if (!response.IsSuccessStatusCode)
                throw new ApiException((int)response.StatusCode, Loc.T("err.requestFailed"));
            // A declared Content-Length above 512 KiB (524288 bytes) is refused before reading. A
            // missing length skips this check, and the loop below enforces the cap instead.
            if (response.Content.Headers.ContentLength is > 524288)
                throw new InvalidDataException("Photo is too large");
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            using var output = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0) {
                // Counting while copying enforces the cap even when the length header is absent or
                // wrong. With 520000 bytes buffered, another 8192-byte read would total 528192, so
                // it throws.
                if (output.Length + read > 524288)
                    throw new InvalidDataException("Photo is too large");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Accepts only the kinds pirep and free, each with a Guid id. The kind goes into the path
        /// as given, so this check limits it to those two values.
        /// </summary>
        private static string HistoryPhotoPath(TrackerHistoryFlight flight) {
            if (flight.Kind is not ("pirep" or "free") || !Guid.TryParse(flight.Id, out var id))
                throw new InvalidDataException("Invalid flight id");
            return $"/tracker/history/{flight.Kind}/{id:D}/photos";
        }

        internal Task<PhotoSessionStatus> GetPhotoSessionStatusAsync(
            Guid sessionId, CancellationToken ct = default) =>
            SendAsync<PhotoSessionStatus>(
                Build(HttpMethod.Get, $"/tracker/sessions/{sessionId:D}/photos/status"), ct);

        /// <summary>
        /// Rejects an empty array or one over 512 KiB before building the request. The JPEG is sent
        /// as a multipart part named file, with filename flight.jpg.
        /// </summary>
        internal Task UploadFlightPhotoAsync(
            Guid sessionId, Guid photoId, byte[] jpeg, CancellationToken ct = default) {
            if (jpeg.Length is 0 or > 524288)
                throw new ArgumentOutOfRangeException(nameof(jpeg));
            var req = Build(
                HttpMethod.Post, $"/tracker/sessions/{sessionId:D}/photos/{photoId:D}");
            var form = new MultipartFormDataContent();
            var part = new ByteArrayContent(jpeg);
            part.Headers.ContentType = new("image/jpeg");
            form.Add(part, "file", "flight.jpg");
            req.Content = form;
            return SendAsync(req, ct);
        }

        /// <summary>Категория типа ВС по коду, названию и запасному коду; пустые параметры
        /// в запрос не попадают.</summary>
        public Task<AircraftCategoryDto> GetAircraftCategoryAsync(
            string? code, string? title, string? fallbackCode,
            CancellationToken ct = default)
        {
            // Each non-blank parameter is escaped and appended in order. With only code "B738" the
            // path is /tracker/aircraft-category?code=B738; with none there is no query at all.
            var query = new List<string>();
            if (!string.IsNullOrWhiteSpace(code)) query.Add("code=" + Uri.EscapeDataString(code));
            if (!string.IsNullOrWhiteSpace(title)) query.Add("title=" + Uri.EscapeDataString(title));
            if (!string.IsNullOrWhiteSpace(fallbackCode))
                query.Add("fallbackCode=" + Uri.EscapeDataString(fallbackCode));
            var path = "/tracker/aircraft-category" + (query.Count > 0 ? "?" + string.Join("&", query) : "");
            return SendAsync<AircraftCategoryDto>(Build(HttpMethod.Get, path), ct);
        }

        /// <summary>Вылет по брони.</summary>
        public Task<SessionDto> StartSessionAsync(StartBookedReq req, CancellationToken ct = default) =>
            SendAsync<SessionDto>(Build(HttpMethod.Post, "/tracker/sessions", req), ct);

        /// <summary>READ-ONLY resume snapshot.</summary>
        public Task<SessionStateDto> GetSessionStateAsync(string sessionId, CancellationToken ct = default) =>
            SendAsync<SessionStateDto>(
                Build(HttpMethod.Get, $"/tracker/sessions/{sessionId}"), ct);

        /// <summary>Sends a telemetry batch.</summary>
        public Task SendTelemetryAsync(string sessionId, TelemetryDto dto, CancellationToken ct = default) =>
            SendAsync(Build(HttpMethod.Post, $"/tracker/sessions/{sessionId}/telemetry", dto), ct);

        /// <summary>Track.</summary>
        public Task<TrackAckDto> SendTrackAsync(string sessionId, TrackBatchDto dto,
            CancellationToken ct = default) =>
            SendAsync<TrackAckDto>(Build(HttpMethod.Post, $"/tracker/sessions/{sessionId}/track", dto), ct);

        /// <summary>Recovery track skip, phase 1: snapshot.</summary>
        public Task<TrackSkipSnapshot> TrackSkipSnapshotAsync(string sessionId, int seq,
            DateTime recoveryStartedAt, CancellationToken ct = default) =>
            SendAsync<TrackSkipSnapshot>(
                Build(HttpMethod.Post, $"/tracker/sessions/{sessionId}/track-skip-snapshot",
                    new { seq, recoveryStartedAt }), ct);

        /// <summary>Recovery track skip, phase 2: confirmation against the snapshot hash.</summary>
        public Task<TrackSkipAck> TrackSkipConfirmAsync(
            string sessionId, int seq, DateTime recoveryStartedAt, string snapshotHash,
            CancellationToken ct = default) =>
            SendAsync<TrackSkipAck>(
                Build(HttpMethod.Post, $"/tracker/sessions/{sessionId}/track-skip-confirm",
                    new { seq, recoveryStartedAt, snapshotHash, confirmed = true }), ct);

        /// <summary>Предпросмотр.</summary>
        public Task<PreviewDto> PreviewAsync(string sessionId, PreviewRequestDto? body = null,
            CancellationToken ct = default) =>
            SendAsync<PreviewDto>(Build(HttpMethod.Post, $"/tracker/sessions/{sessionId}/preview", body), ct);

        /// <summary>Подача PIREP по брони.</summary>
        public Task<PirepResultDto> CompleteAsync(string sessionId, CompleteDto dto,
            CancellationToken ct = default) =>
            SendAsync<PirepResultDto>(Build(HttpMethod.Post, $"/tracker/sessions/{sessionId}/complete", dto), ct);

        /// <summary>Отбросить рейс.</summary>
        public Task AbandonAsync(string sessionId, CancellationToken ct = default,
            DateTime? recoveryStartedAt = null) =>
            SendAsync(Build(HttpMethod.Post, $"/tracker/sessions/{sessionId}/abandon",
                recoveryStartedAt is null ? null : new { recoveryStartedAt }), ct);

        /// <summary>Урегулировать незаполненную сессию без PIREP.</summary>
        public Task<PirepResultDto> CompleteUnfiledAsync(string sessionId, CancellationToken ct = default) =>
            SendAsync<PirepResultDto>(
                Build(HttpMethod.Post, $"/tracker/sessions/{sessionId}/complete",
                    new { }), ct);

        /// <summary>Unfiled completion with the client-known start time and next track sequence.</summary>
        internal Task<PirepResultDto> CompleteUnfiledAsync(
            string sessionId, DateTime startedAt, int nextSeq, CancellationToken ct = default) =>
            SendAsync<PirepResultDto>(
                Build(HttpMethod.Post, $"/tracker/sessions/{sessionId}/complete",
                    new { startedAt, nextSeq }), ct);

        /// <summary>Pilot-visible flights that were not filed.</summary>
        internal Task<UnfiledFlightsDto> GetUnfiledFlightsAsync(CancellationToken ct = default) =>
            SendAsync<UnfiledFlightsDto>(
                Build(HttpMethod.Get, "/tracker/unfiled"), ct);

        /// <summary>Files one of the unfiled flights.</summary>
        internal Task FileUnfiledFlightAsync(string sessionId, CancellationToken ct = default) =>
            SendAsync(
                Build(HttpMethod.Post, $"/tracker/unfiled/{sessionId}/file"), ct);

        /// <summary>Сбросить незаполненную сессию (без PIREP).</summary>
        public Task DiscardAsync(string sessionId, CancellationToken ct = default,
            DateTime? recoveryStartedAt = null) =>
            SendAsync(Build(HttpMethod.Post, $"/tracker/sessions/{sessionId}/discard",
                recoveryStartedAt is null ? null : new { recoveryStartedAt }), ct);

        /// <summary>SuggestBooking — предложение брони для свободного полёта.</summary>
        public Task<SuggestBookingDto> SuggestBookingAsync(CancellationToken ct = default) =>
            SendAsync<SuggestBookingDto>(
                Build(HttpMethod.Get, "/tracker/free/suggest-booking"), ct);

        /// <summary>Старт свободной сессии.</summary>
        public Task<FreeSessionDto> StartFreeSessionAsync(StartFreeReq dto,
            CancellationToken ct = default) =>
            SendAsync<FreeSessionDto>(Build(HttpMethod.Post, "/tracker/free/sessions", dto), ct);

        /// <summary>Предпросмотр free-PIREP.</summary>
        public Task<PreviewDto> PreviewFreeAsync(string sessionId, PreviewRequestDto? body = null,
            CancellationToken ct = default) =>
            SendAsync<PreviewDto>(
                Build(HttpMethod.Post, $"/tracker/free/sessions/{sessionId}/preview", body), ct);

        /// <summary>Подача free-PIREP.</summary>
        public Task<PirepResultDto> CompleteFreeAsync(string sessionId, CompleteDto dto,
            CancellationToken ct = default) =>
            SendAsync<PirepResultDto>(
                Build(HttpMethod.Post, $"/tracker/free/sessions/{sessionId}/complete", dto), ct);

        /// <summary>Привязка: старт rendezvous.</summary>
        public Task<LinkStartDto> LinkStartAsync(CancellationToken ct = default) =>
            SendAsync<LinkStartDto>(Build(HttpMethod.Post, "/tracker/link"), ct);

        /// <summary>Опрос rendezvous.</summary>
        public Task<LinkPollDto> LinkPollAsync(string pollToken, CancellationToken ct = default) =>
            SendAsync<LinkPollDto>(Build(HttpMethod.Get, $"/tracker/link/{pollToken}"), ct);

        /// <summary>Профиль трекера. Успешный ответ запоминает owner-id текущего ключа, если ключ
        /// за время запроса не сменился.</summary>
        public async Task<TrackerMeDto> GetMeAsync(CancellationToken ct = default) {
            // Captures the generation before the await, so a Configure during the request can be
            // detected afterwards.
            var generation = AuthenticationGeneration;
            var me = await SendAsync<TrackerMeDto>(Build(HttpMethod.Get, "/tracker/me"), ct);
            lock (_authGate) {
                // A profile fetched with the old key must not be recorded as the owner of the new
                // one, so it is rejected.
                if (generation != _authenticationGeneration)
                    throw new InvalidOperationException("Account changed during owner verification");
                // Stores the id in canonical D form, or null when the user id is not a Guid.
                _verifiedOwnerId = Guid.TryParse(me.UserId, out var id) ? id.ToString("D") : null;
            }
            return me;
        }

        /// <summary>Отвязка трекера от пилота.</summary>
        public Task UnlinkAsync(CancellationToken ct = default) =>
            SendAsync(Build(HttpMethod.Post, "/tracker/unlink"), ct);

        /// <summary>Best-effort Update diagnostics for the tracker contour.</summary>
        public Task ReportUpdateAsync(UpdateEventReq dto, CancellationToken ct = default) =>
            SendAsync(Build(HttpMethod.Post, "/tracker/update-events", dto), ct);

        /// <summary>Запрос живого трафика вокруг позиции.</summary>
        internal Task<TrafficAnswerDto> GetTrafficAsync(
            double lat, double lon, int radiusNm, int max, int shown, CancellationToken ct = default) =>
            GetTrafficAsync(lat, lon, radiusNm, max, shown, 0, ct);

        /// <summary>Traffic request with the number of ground entries already shown.</summary>
        internal Task<TrafficAnswerDto> GetTrafficAsync(
            double lat, double lon, int radiusNm, int max, int shown, int shownGround,
            CancellationToken ct) =>
            GetTrafficAsync(lat, lon, radiusNm, max, shown, shownGround, null, ct);

        /// <summary>Traffic request with an optional simulator wind for the local field.</summary>
        internal Task<TrafficAnswerDto> GetTrafficAsync(
            double lat, double lon, int radiusNm, int max, int shown, int shownGround,
            TrafficSimWind? simWind, CancellationToken ct) {
            // Coordinates go through InvCoord, giving '.' decimals and four places; for example,
            // lat 55.7558321 is sent as 55.7558. ground=1 and taxi=1 are sent on every request.
            var path = $"/tracker/traffic?lat={InvCoord(lat)}&lon={InvCoord(lon)}&radiusNm={radiusNm}"
                + $"&max={max}&shown={shown}&ground=1&taxi=1&shownGround={shownGround}";
            // Wind parameters are appended only when a wind is supplied. The ICAO is escaped, and
            // the numbers are formatted like coordinates.
            if (simWind is { } wind)
                path += $"&windIcao={Uri.EscapeDataString(wind.Icao)}"
                    + $"&windDirDeg={InvCoord(wind.FromDeg)}&windKt={InvCoord(wind.SpeedKt)}"
                    + $"&windAgeSec={InvCoord(wind.AgeSec)}";
            return SendAsync<TrafficAnswerDto>(Build(HttpMethod.Get, path), ct);
        }

        /// <summary>Local simulator state for a matched traffic entry.</summary>
        internal Task PostTrafficReportAsync(TrafficReportReq req, CancellationToken ct = default) =>
            SendAsync(Build(HttpMethod.Post, "/tracker/traffic/report", req), ct);

        /// <summary>
        /// Sends an already-serialized JSON payload and accepts only 204 No Content; any other
        /// status, including other 2xx codes, throws. It calls HttpClient directly, so
        /// SendRawAsync's link status and timeout mapping do not apply here.
        /// </summary>
        internal async Task PostAirportLayoutAsync(byte[] payload, CancellationToken ct) {
            using var request = Build(HttpMethod.Post, "/tracker/traffic/airport-layout");
            // Build omits the key header when no key is configured. Its absence therefore means
            // the tracker is unlinked, and the request is not sent.
            if (!request.Headers.Contains("X-API-Key")) throw new ApiException(401, "Tracker is not linked");
            request.Content = new ByteArrayContent(payload);
            request.Content.Headers.ContentType = new("application/json") { CharSet = "utf-8" };
            using var response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (response.StatusCode != System.Net.HttpStatusCode.NoContent)
                throw new ApiException((int)response.StatusCode, "Airport layout not accepted");
        }

        /// <summary>
        /// Rounds to four decimals and formats with the invariant culture, so a comma-decimal
        /// locale cannot change the query. For example, 37.61729 gives "37.6173".
        /// </summary>
        private static string InvCoord(double v) =>
            Math.Round(v, 4).ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Airport scenery jobs for this tracker.</summary>
        internal Task<SceneryJobsDto> GetSceneryJobsAsync(CancellationToken ct = default) =>
            SendAsync<SceneryJobsDto>(Build(HttpMethod.Get, "/tracker/scenery/jobs"), ct);

        /// <summary>Reports the result of one scenery job.</summary>
        internal Task ReportSceneryJobAsync(Guid jobId, SceneryJobReportReq req, CancellationToken ct = default) =>
            SendAsync(Build(HttpMethod.Post, $"/tracker/scenery/jobs/{jobId:D}", req), ct);

        /// <summary>Scenery library inventory.</summary>
        internal Task PutSceneryInventoryAsync(SceneryInventoryReq req, CancellationToken ct) =>
            SendAsync(Build(HttpMethod.Put, "/tracker/scenery/inventory", req), ct);

        /// <summary>
        /// Uploads a diagnostics ZIP archive with an optional note and flight context and returns
        /// the receipt. Throws ApiException on a delivery problem (the caller decides what to say).
        /// </summary>
        public Task<DiagnosticsReceiptDto> SendDiagnosticsAsync(
            byte[] archive, string? note, string? simSource,
            string? bookingId, string? sessionId,
            CancellationToken ct = default)
        {
            // The archive goes as diagnostics.zip, followed by text fields. Add leaves out any
            // field that is null or whitespace.
            var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(archive);
            file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            form.Add(file, "file", "diagnostics.zip");
            static void Add(MultipartFormDataContent f, string name, string? v)
            {
                if (!string.IsNullOrWhiteSpace(v)) f.Add(new StringContent(v), name);
            }
            Add(form, "note", note);
            Add(form, "clientVersion", TrackerVersion.CurrentString);
            Add(form, "simSource", simSource);
            Add(form, "bookingId", bookingId);
            Add(form, "sessionId", sessionId);
            // Assembled here rather than through Build, because the content is a multipart form.
            // It carries the same three headers Build would add.
            var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/tracker/diagnostics");
            if (_apiKey.Length > 0) req.Headers.Add("X-API-Key", _apiKey);
            req.Headers.Add("X-Locale", _language);
            req.Headers.Add(VersionHeader, TrackerVersion.CurrentString);
            req.Content = form;
            return SendAsync<DiagnosticsReceiptDto>(req, ct);
        }

        /// <summary>
        /// When reading, property names match case-insensitively, so camelCase JSON binds to
        /// PascalCase properties. Serialization keeps the default names.
        /// </summary>
        internal static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    }

/// <summary>Ошибки API с кодом статуса — для классификации.</summary>
public sealed class ApiException : Exception
    {
        /// <summary>Machine code of the «the session is no longer open» answer.</summary>
        public const string SessionClosed = "SESSION_CLOSED";

        /// <summary>Machine code of the «malformed telemetry batch» answer — semantic, permanent:
        /// retrying the same batch does not help.</summary>
        public const string BadBatch = "BAD_BATCH";

        /// <summary>Recovery snapshot/confirmation no longer matches current truth.</summary>
        public const string TrackSkipConflict = "TRACK_SKIP_CONFLICT";

        /// <summary>
        /// Code defaults to null. That is the case wherever the body is not parsed, such as photo
        /// downloads and airport layout uploads.
        /// </summary>
        public ApiException(int statusCode, string message, string? code = null)
            : base(message) { StatusCode = statusCode; Code = code; }
        public int StatusCode { get; }
        /// <summary>Стабильный код из тела ответа API (например SESSION_CLOSED); текстам
        /// сообщений доверять нельзя.</summary>
        public string? Code { get; }
    }

/// <summary>Сервер недоступен (таймаут запроса): отдельный тип от «сервер ответил ошибкой»,
/// которая оборачивается в ApiException.</summary>
public sealed class ServerUnreachableException : Exception
{
    /// <summary>
    /// Keeps the original cancellation as the inner exception, so its cause stays available.
    /// </summary>
    public ServerUnreachableException(string message, Exception? inner = null)
        : base(message, inner)
    { }
}

/// <summary>Транспортный сбой против семантики ответа: 5xx, 408, 429, недоступность сервера и
/// сетевые ошибки транзиентны; прочие ответы 4xx — семантические, повтор их не исправит.</summary>
public static class ApiFailure
{
        /// <summary>
        /// For example, 503, 408 and 429 are transient, while 400 and 409 are not. Any other
        /// exception type, including cancellation, counts as permanent.
        /// </summary>
        public static bool IsTransient(Exception ex) => ex switch
        {
            ApiException a => a.StatusCode >= 500 || a.StatusCode is 408 or 429,
            ServerUnreachableException => true,
            HttpRequestException => true,
            IOException => true,
            _ => false,
        };
}
