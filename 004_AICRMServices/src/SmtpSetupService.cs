/*
 * Works out outgoing mail server settings from an email address and password, and can send a test
 * message through saved settings. AutoConfigureAsync rejects bad input and the cases the provider
 * catalog blocks, then BuildCandidatesAsync builds an ordered candidate list, WithAlternatePorts
 * pairs each candidate with its 587/465 partner, KeepReachableAsync keeps only hosts that accept a
 * TCP connection, and a loop tries a real login on each one until a success or a definite failure.
 * The four injected delegates are the only places that touch the network, so the test constructor
 * can replace all outside effects. Every outcome carries a Japanese message, and the local Hint
 * function appends the carrier warning once the input checks have passed.
 */
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using AI_CRM.Core.Interfaces;
using DnsClient;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace AI_CRM.Services;

/// <summary>
/// SMTP(送信)の全自動設定。
///
/// 候補は「ドメインのプリセット → MX から分かる提供会社 → 自動設定 XML →
/// MX ホスト → よくあるホスト名」の順で組み、到達できる候補だけに実際に
/// ログインを試し、最初に成功した候補を使う。
///
/// テスト用にネットワーク・接続を差し替えられるコンストラクターを持つ。
/// </summary>
public sealed class SmtpSetupService : ISmtpSetupService
{
    // 1試行あたり 10 秒 — 応答しないポートで長く待たずに次の候補へ進むため
    private const int ProbeTimeoutMs = 10000;
    /// <summary>
    /// Counts real login attempts only; duplicate candidates skipped by the loop are not counted,
    /// and the loop stops at this count or at OverallTimeout, whichever comes first.
    /// </summary>
    private const int MaxProbes = 14;
    // 到達確認の TCP 接続の待ち時間
    private static readonly TimeSpan ReachTimeout = TimeSpan.FromSeconds(5);
    // ハング 1 件で設定全体が止まらないためのキルスイッチ
    private static readonly TimeSpan OverallTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Also used as the DNS query timeout in LookupMxAsync, not only for the HTTP fetch.
    /// </summary>
    private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The four delegates below are the only network-facing steps; candidate ordering, parsing and
    /// message building are plain code that runs the same under test doubles.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<IReadOnlyList<string>>> _mxLookup;
    private readonly Func<Uri, CancellationToken, Task<string?>> _fetch;
    private readonly Func<SmtpCandidate, string, CancellationToken, Task<ProbeResult>> _probe;
    private readonly Func<string, int, CancellationToken, Task<bool>> _reachable;

    /// <summary>
    /// The HttpClient is captured only by the fetch lambda and is never disposed here; DNS, probing
    /// and reachability use the static defaults below.
    /// </summary>
    public SmtpSetupService(HttpClient http)
    {
        _mxLookup = LookupMxAsync;
        _fetch = (uri, ct) => FetchAsync(http, uri, ct);
        _probe = ProbeAsync;
        _reachable = IsReachableAsync;
    }

    // テスト用: MX 参照・XML 取得・ログイン試行・到達確認を差し替える
    internal SmtpSetupService(
        Func<string, CancellationToken, Task<IReadOnlyList<string>>> mxLookup,
        Func<Uri, CancellationToken, Task<string?>> fetch,
        Func<SmtpCandidate, string, CancellationToken, Task<ProbeResult>> probe,
        Func<string, int, CancellationToken, Task<bool>> reachable)
    {
        _mxLookup = mxLookup;
        _fetch = fetch;
        _probe = probe;
        _reachable = reachable;
    }

    // --- 全自動設定 -------------------------------------------------------

    public async Task<SmtpAutoSetupResult> AutoConfigureAsync(
        string email, string password, string? username = null,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // A null email becomes empty, so TrySplitEmail rejects it with the format message instead
        // of throwing.
        email = (email ?? string.Empty).Trim();
        // A blank username collapses to null, and null is the signal used later: it triggers the
        // SeparateId prompt, leaves candidate logins as built, and allows the extra user-ID hint
        // on auth failure.
        username = string.IsNullOrWhiteSpace(username) ? null : username.Trim();

        // Format and password are checked before any catalog lookup or network call, so these
        // messages never carry the carrier warning.
        if (!TrySplitEmail(email, out var local, out var domain))
            return new(false, null, null,
                "メールアドレスの形式が正しくありません（例: yamada@example.co.jp）。");
        if (string.IsNullOrEmpty(password))
            return new(false, null, null, "そのメールアドレスのパスワードを入れてください。");
        var carrierWarning = SmtpProviderCatalog.CarrierWarning(domain);
        string Hint(string message) => carrierWarning is null ? message : message + "\n" + carrierWarning;

        // Used here only for the early exits; BuildCandidatesAsync looks the same preset up again
        // to build the candidate.
        var preset = SmtpProviderCatalog.PresetForEmailDomain(domain);
        // 送信に使えないドメイン
        if (preset?.Unusable is { } unusable)
            return new(false, null, preset.ProviderName, unusable);
        // 送信でも専用 ID が要る会社 — 自動診断に進まず「ユーザーID」欄を促す
        // (メールアドレスで試して認証失敗を重ねないため)
        if (preset is { UsernameKind: SmtpUsernameKind.SeparateId } && username is null)
            return new(false, null, preset.ProviderName,
                Hint($"{preset.ProviderName} は、ログインにメールアドレスとは別の「ユーザーID」を使います。" +
                     $"「ユーザーID」欄に入れてから、もう一度「自動で設定する」を押してください。{preset.Notice ?? "契約時の書類などに書かれています。"}"));
        // プリセットの無いドメインで、手動設定の案内しかできないと分かっているもの
        if (preset is null && SmtpProviderCatalog.ManualOnlyGuidance(domain) is { } catalogBlock)
            return new(false, null, null, Hint(catalogBlock));

        progress?.Report("メールの提供会社を調べています…");
        // Runs with the caller's token, not the overall one, so DNS and XML fetches are bounded
        // only by FetchTimeout each and do not count toward the two-minute limit.
        var candidates = await BuildCandidatesAsync(email, local, domain, ct, username);

        // 到達不能な候補は認証試行を費やす前に落とす
        progress?.Report("送信サーバーを探しています…");
        // The list may come back empty; the loop then does not run and the method falls through to
        // the final not-found message.
        candidates = await KeepReachableAsync(candidates, ct);

        // ハング 1 件で設定全体が止まらないようキルスイッチを挟む
        using var overall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timer starts only after reachability filtering, so only the login loop is limited by
        // OverallTimeout.
        overall.CancelAfter(OverallTimeout);

        // Only the first auth failure is kept, so the message names the highest-priority server
        // that answered rather than the last one tried.
        SmtpCandidate? authFailedAt = null;
        Exception? authError = null;
        // The key includes the username and ignores case, so the same host and port with a
        // different login counts as a separate attempt.
        var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var probes = 0;
        for (var i = 0; i < candidates.Count && probes < MaxProbes; i++)
        {
            var c = candidates[i];
            // Skipped duplicates do not use up a probe; for example, SMTP.example.jp:587 and
            // smtp.example.jp:587 with the same login are tried once.
            if (!tried.Add($"{c.Host}:{c.Port}:{c.Username}")) continue;
            probes++;
            progress?.Report($"「{c.Host}」（ポート {c.Port}）に接続しています…");
            ProbeResult result;
            try
            {
                // When the overall timer fires, ProbeAsync rethrows the cancellation; the filter
                // below treats it as the end of the search only when the caller did not cancel,
                // and a caller cancel propagates out.
                result = await _probe(c, password, overall.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                break; // キルスイッチ — ここまでの結果で完了へ
            }
            // ConnectFailed has no case and the loop simply moves to the next candidate.
            switch (result.Status)
            {
                case ProbeStatus.Success:
                    var label = c.ProviderName ?? c.Host;
                    // The saved login is the candidate's Username, which is the entered user ID, a
                    // preset-derived login or the address.
                    return new SmtpAutoSetupResult(true,
                        new SmtpServerSettings(c.Host, c.Port, c.Username, password),
                        c.ProviderName,
                        Hint($"✓ {label} の送信サーバーにログインできました。設定を保存しました。" +
                             "念のため、下の「テスト送信」でご自身宛に1通送って確かめてください。"));
                case ProbeStatus.AuthFailed:
                    if (authFailedAt is null)
                    {
                        authFailedAt = c;
                        authError = result.Error;
                    }
                    // 信頼できる候補での認証失敗は確定(他の候補に試行を費やさない)
                    if (c.Trusted) i = candidates.Count;
                    break;
                case ProbeStatus.CertNameMismatch:
                    // 証明書に載っている名前で、同じポート・ログイン名の候補を直後に差し込む
                    var overrides = (result.CertificateNames ?? []).Select(h =>
                        new SmtpCandidate(h, c.Port, c.Username,
                            c.ProviderName ?? SmtpProviderCatalog.ProviderNameForHost(h),
                            Trusted: true, c.Notice));
                    // Example: mail.example.jp fails the name check and its certificate lists
                    // smtp.host.example; that host is tried next at the same port and login, and
                    // being Trusted, an auth failure there ends the search. Inserted hosts skip
                    // KeepReachableAsync and get no alternate port.
                    candidates.InsertRange(i + 1, overrides);
                    break;
            }
        }
        if (authFailedAt is not null)
        {
            var settings = new SmtpServerSettings(authFailedAt.Host, authFailedAt.Port,
                authFailedAt.Username, password);
            // Builds the label as the provider name with the host in brackets, or the host alone
            // in quotes when no provider is known.
            var account = authFailedAt.ProviderName is { } p
                ? p + "（" + authFailedAt.Host + "）"
                : "「" + authFailedAt.Host + "」";
            // A candidate's Notice replaces the describer's explanation; when no exception was
            // stored, a plain AuthenticationException is described instead.
            var message = $"送信サーバー {account} は見つかりました。" +
                (authFailedAt.Notice is { } notice
                    ? "ログインできませんでした。" + notice
                    : SmtpErrorDescriber.Describe(authError ?? new AuthenticationException(), authFailedAt.Host));
            // メールアドレスでログインすると分かっていないサーバーでは「ユーザーID」欄を案内する
            if (username is null && authFailedAt.Notice is null &&
                !UsesEmailAsLogin(authFailedAt.Host))
                message +=
                    "\n※プロバイダーによっては、ログインにメールアドレスではなく、契約時の書類に書かれた" +
                    "「ユーザーID」を使います。その場合は「ユーザーID」欄に入れて、もう一度お試しください。";
            // Returns the failing settings so the caller can show or keep the host, port and login
            // that were found, while reporting failure.
            return new SmtpAutoSetupResult(false, settings, authFailedAt.ProviderName, Hint(message));
        }
        // Reached when every candidate failed to connect, none were reachable, or the timer
        // stopped the loop before any auth failure.
        return new SmtpAutoSetupResult(false, null, preset?.ProviderName,
            Hint("送信サーバーを自動で見つけられませんでした。メールの提供会社から届いた「メール設定のご案内」などに書かれている" +
                 "送信サーバー（SMTP）の名前とポート番号を、下の「手動で設定する」に入れてください。" +
                 "インターネットにつながっていない場合や、会社のネットワークが送信を止めている場合も、この表示になります。"));
    }

    /// <summary>
    /// ログインにメールアドレスを使うと分かっている送信サーバー。
    /// </summary>
    private static bool UsesEmailAsLogin(string host) =>
        SmtpErrorDescriber.IsGoogle(host) ||
        SmtpErrorDescriber.IsMicrosoft(host) ||
        host.EndsWith("yahoo.co.jp", StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith("mail.me.com", StringComparison.OrdinalIgnoreCase);   // iCloud

    /// <summary>
    /// 候補のホスト:ポートを並列で到達可能性チェック(5s のタイムアウト枠を
    /// 直列に積まない)。生き残った候補だけを**元の優先順位のまま**返す。
    /// </summary>
    private async Task<List<SmtpCandidate>> KeepReachableAsync(
        List<SmtpCandidate> candidates, CancellationToken ct)
    {
        // Each endpoint is checked once even when several candidates share it with different
        // logins.
        var pairs = candidates.Select(c => (c.Host, c.Port)).Distinct().ToList();
        // All checks start together, so the total wait is about one ReachTimeout rather than one
        // per endpoint.
        var reachability = await Task.WhenAll(pairs.Select(async p => (p, ok: await _reachable(p.Host, p.Port, ct))));
        var reachable = reachability.Where(r => r.ok).Select(r => r.p).ToHashSet();
        return candidates
            .Where(c => reachable.Contains((c.Host, c.Port)))
            .ToList();
    }

    // --- テスト送信 -------------------------------------------------------

    public async Task<SmtpCheckResult> SendTestAsync(SmtpServerSettings settings,
        string fromName, string fromEmail, string to, AI_CRM.Core.Services.EmailFooterSettings? footer = null,
        CancellationToken ct = default)
    {
        try
        {
            // 差出人アドレスが未入力ならログイン名を差出人にする
            var resolvedFrom = string.IsNullOrWhiteSpace(fromEmail) ? settings.Username : fromEmail.Trim();
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(
                string.IsNullOrWhiteSpace(fromName) ? resolvedFrom : fromName, resolvedFrom));
            // An invalid recipient makes MailboxAddress.Parse throw, which the general catch below
            // turns into a failure message.
            message.To.Add(MailboxAddress.Parse(to.Trim()));
            message.Subject = "【えにし】メール送信テスト";
            // A null footer is replaced by EmailFooterSettings.None before the body is composed.
            message.Body = new TextPart("plain")
            {
                Text = AI_CRM.Core.Services.EmailFooterComposer.Append($"えにし 〜お客様ノート〜 からのテスト送信です。\n\n" +
                           $"送信日時: {DateTime.Now:yyyy/MM/dd HH:mm:ss}\n" +
                           $"送信サーバー: {settings.Host}:{settings.Port}\n\n" +
                           $"このメールが届いていれば、設定は正常です。",
                    false, footer ?? AI_CRM.Core.Services.EmailFooterSettings.None)
            };

            using var client = await SmtpConnection.OpenAsync(settings.Host, settings.Port,
                settings.Username, settings.Password, SmtpConnection.SendTimeoutMs, ct);
            await client.SendAsync(message, ct);
            // Disconnects with quit set to true so the server gets a QUIT before the connection
            // closes.
            await client.DisconnectAsync(true, ct);
            return new SmtpCheckResult(true, $"✓ テスト送信しました → {to.Trim()}（届いていれば設定は正常です）");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // キャンセルは失敗扱いにせず画面側へ通す
        }
        catch (Exception ex)
        {
            // Any other failure, including connect, login and send errors, is reported as a
            // message instead of thrown.
            return new SmtpCheckResult(false, "✗ " + SmtpErrorDescriber.Describe(ex, settings.Host));
        }
    }

    // --- 候補の組み立て ----------------------------------------------------

    /// <summary>
    /// ドメインのプリセットがあればそれだけを使う。無ければ MX から分かる提供会社 →
    /// 自動設定 XML → MX ホスト → よくあるホスト名の順で候補を組む。
    /// </summary>
    internal async Task<List<SmtpCandidate>> BuildCandidatesAsync(
        string email, string local, string domain, CancellationToken ct, string? username = null)
    {
        var candidates = new List<SmtpCandidate>();

        var preset = SmtpProviderCatalog.PresetForEmailDomain(domain);
        // With a preset there is no DNS or HTTP lookup; the list is the preset candidate plus its
        // alternate port.
        if (preset is not null)
            return WithAlternatePorts([preset.ToCandidate(email, local, username)]);

        // MX レコード(引けなければ空)
        var mx = await SafeAsync(() => _mxLookup(domain, ct), Array.Empty<string>());

        // MX ホストから分かる提供会社の候補
        foreach (var host in mx)
        {
            // ForMxHost returns null for MX hosts it does not recognise, and those add nothing
            // here.
            var candidate = SmtpProviderCatalog.ForMxHost(host, email);
            if (candidate is not null)
                candidates.Add(candidate);
        }

        // 自動設定 XML
        foreach (var uri in AutoconfigUris(email, domain, mx))
        {
            // URIs are fetched one after another; a failed or non-success fetch gives null and is
            // skipped, and parsed entries are Trusted.
            var xml = await SafeAsync<string?>(() => _fetch(uri, ct), null);
            if (xml is not null)
                candidates.AddRange(ParseAutoconfig(xml, email, local, domain));
        }

        // MX ホストそのもの(先頭 2 件)
        candidates.AddRange(mx.Take(2)
            .Select(h => new SmtpCandidate(h, 587, email, SmtpProviderCatalog.ProviderNameForHost(h))));

        // よくあるホスト名の推測
        candidates.AddRange(new[] { "smtp." + domain, "mail." + domain, domain }
            .Select(h => new SmtpCandidate(h, 587, email)));

        // ユーザー名が指定されていれば、すべての候補でそれを使う
        if (username is not null)
            candidates = candidates
                .Select(c => c with { Username = username }).ToList();

        // The username override happens before pairing, so alternate-port entries also carry the
        // entered user ID.
        return WithAlternatePorts(candidates);
    }

    /// <summary>
    /// 各候補の直後に 587/465 のもう一方のポートの候補を添え、重複を除く。
    /// 並び順は元の優先順位のまま。
    /// </summary>
    private static List<SmtpCandidate> WithAlternatePorts(IEnumerable<SmtpCandidate> candidates)
    {
        var result = new List<SmtpCandidate>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The key matches the loop's tried key in AutoConfigureAsync, host, port and login with
        // case ignored.
        void Add(SmtpCandidate c) { if (seen.Add($"{c.Host}:{c.Port}:{c.Username}")) result.Add(c); }
        foreach (var c in candidates)
        {
            Add(c);
            // Example: input smtp.x:587 then smtp.x:465 gives smtp.x:587, smtp.x:465; the second
            // input and its partner are duplicates. Ports such as 2525 get no partner.
            if (c.Port is 465 or 587)
                Add(c with { Port = c.Port == 587 ? 465 : 587 });
        }
        return result;
    }

    /// <summary>
    /// 自動設定 XML の取得先を優先順に返す: Thunderbird の ISPDB(メールドメイン、
    /// MX の登録ドメインが異なればそれも)と、ドメイン自身の autoconfig。
    /// </summary>
    private static IEnumerable<Uri> AutoconfigUris(string email, string domain, IReadOnlyList<string> mx)
    {
        // The public autoconfig database is queried by the mail domain first.
        yield return new Uri("https://autoconfig.thunderbird.net/v1.1/" + domain);
        // Only the first MX, the preferred one after LookupMxAsync's sort, is used; example.co.jp
        // with MX mx.hosting.ne.jp adds a lookup for hosting.ne.jp.
        var mxDomain = mx.Count > 0 ? RegistrableDomain(mx[0]) : null;
        if (mxDomain is not null && !mxDomain.Equals(domain, StringComparison.OrdinalIgnoreCase))
            yield return new Uri("https://autoconfig.thunderbird.net/v1.1/" + mxDomain);
        // The address is escaped because it goes into a query string.
        yield return new Uri("https://autoconfig." + domain + "/mail/config-v1.1.xml?emailaddress=" +
                             Uri.EscapeDataString(email));
    }

    /// <summary>
    /// 自動設定 XML から送信サーバーを取る。
    /// </summary>
    internal static IEnumerable<SmtpCandidate> ParseAutoconfig(string xml, string email, string local, string domain)
    {
        string Sub(string template) => template
            .Replace("%EMAILADDRESS%", email)
            .Replace("%EMAILLOCALPART%", local)
            .Replace("%EMAILDOMAIN%", domain)
            .Trim();

        System.Xml.Linq.XDocument doc;
        try
        {
            // XML はネットワーク由来 — DTD と外部参照を拒否して読む
            using var reader = XmlReader.Create(new StringReader(xml),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            doc = System.Xml.Linq.XDocument.Load(reader);
        }
        catch (System.Xml.XmlException)
        {
            // Malformed XML, or XML that carries a DTD, which the prohibit setting rejects with
            // XmlException, yields no candidates.
            return [];
        }
        // The short display name is preferred as the provider label; if neither element exists the
        // label is null.
        var provider = doc.Descendants("displayShortName").FirstOrDefault()?.Value
                    ?? doc.Descendants("displayName").FirstOrDefault()?.Value;

        var result = new List<SmtpCandidate>();
        foreach (var server in doc.Descendants("outgoingServer")
                     .Where(e => (string?)e.Attribute("type") == "smtp"))
        {
            var host = Sub(server.Element("hostname")?.Value ?? string.Empty);
            // A '%' left after substitution means an unknown placeholder, so the entry is dropped
            // rather than tried with a literal template.
            if (host.Length == 0 || host.Contains('%')) continue;
            // ポート 25 は回線側で塞がれていることが多いので候補にしない
            if (!int.TryParse(server.Element("port")?.Value, out var port) || port == 25) continue;
            // When the XML gives no username element, the login defaults to the full address.
            var user = Sub(server.Element("username")?.Value ?? "%EMAILADDRESS%");
            if (user.Contains('%')) continue;
            result.Add(new SmtpCandidate(host, port, user, provider, Trusted: true));
        }
        return result;
    }

    // --- 共通の下回り ------------------------------------------------------

    /// <summary>
    /// ホスト名の登録ドメインを返す。通常は最後の 2 ラベル、.co.jp .ne.jp などの
    /// 日本の属性型ドメインなら最後の 3 ラベル。
    /// </summary>
    internal static string? RegistrableDomain(string host)
    {
        // Example: mx.example.co.jp gives labels mx, example, co, jp and returns example.co.jp;
        // mail.example.com returns example.com; a single label such as localhost returns null.
        var labels = host.Trim('.').Split('.');
        if (labels.Length < 2) return null;
        var secondLevel = labels.Length >= 3 && labels[^1] == "jp" &&
                          new[] { "co", "ne", "or", "ac", "ad", "go", "gr", "ed", "lg" }.Contains(labels[^2]);
        return string.Join('.', labels[^(secondLevel ? 3 : 2)..]);
    }

    internal static bool TrySplitEmail(string email, out string local, out string domain)
    {
        local = domain = string.Empty;
        var at = email.LastIndexOf('@');
        // Rejects an '@' at either end and any space anywhere.
        if (at <= 0 || at == email.Length - 1 || email.Contains(' ')) return false;
        local = email[..at];
        // Only the domain is lowercased; the local part keeps its case.
        domain = email[(at + 1)..].ToLowerInvariant();
        // The domain needs an inner dot, so user@localhost and user@example. are rejected.
        return domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.');
    }

    /// <summary>
    /// Turns any failure except cancellation into the fallback, so a failed MX lookup or fetch only
    /// removes that source of candidates.
    /// </summary>
    private static async Task<T> SafeAsync<T>(Func<Task<T>> action, T fallback)
    {
        try { return await action(); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return fallback; }
    }

    // --- 注入デフォルトの実体 ----------------------------------------------

    private static async Task<IReadOnlyList<string>> LookupMxAsync(string domain, CancellationToken ct)
    {
        // A new client per call, with one retry; DNS errors throw and are absorbed by SafeAsync.
        var client = new LookupClient(new LookupClientOptions { Timeout = FetchTimeout, Retries = 1 });
        var result = await client.QueryAsync(domain, QueryType.MX, cancellationToken: ct);
        // Sorted by ascending preference so mx[0] is the preferred exchange; the trailing root dot
        // is removed so hosts match catalog names.
        return result.Answers.MxRecords()
            .OrderBy(m => m.Preference)
            .Select(m => m.Exchange.Value.TrimEnd('.'))
            .Where(h => h.Length > 0)
            .ToList();
    }

    private static async Task<string?> FetchAsync(HttpClient http, Uri uri, CancellationToken ct)
    {
        // 自動設定 XML の取得は 5 秒で打ち切って次の手段へ進む
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token lets a caller cancel still propagate while the five-second limit only
        // ends this fetch.
        cts.CancelAfter(FetchTimeout);
        try
        {
            using var response = await http.GetAsync(uri, cts.Token);
            // Any non-success status gives null, the same as a failed request.
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(cts.Token) : null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (HttpRequestException) { return null; }
    }

    /// <summary>
    /// TCP 接続できれば到達可能(応答の内容は問わない。不通ならタイムアウトまで
    /// 待つだけ)。
    /// </summary>
    private static async Task<bool> IsReachableAsync(string host, int port, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A caller cancel propagates, while this timeout alone reports the host as unreachable.
        cts.CancelAfter(ReachTimeout);
        try
        {
            using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            // The socket is disposed right after connecting; only the ability to connect matters.
            await socket.ConnectAsync(host, port, cts.Token);
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// 1 候補の検証: 接続 → 認証。証明書の名前が合わずに失敗した場合は、
    /// 証明書に載っている名前を結果として返す。
    /// </summary>
    private static async Task<ProbeResult> ProbeAsync(SmtpCandidate c, string password, CancellationToken ct)
    {
        // These locals are written by the certificate callback and read later in the catch filter
        // that picks CertNameMismatch.
        var certErrors = SslPolicyErrors.None;
        var certNames = Array.Empty<string>() as IReadOnlyList<string>;
        using var client = new SmtpClient { Timeout = ProbeTimeoutMs };
        // Any policy error fails the handshake, so a candidate never connects with an invalid
        // certificate; the callback only records why and which names were offered.
        client.ServerCertificateValidationCallback = (_, certificate, _, errors) =>
        {
            certErrors = errors;
            if (certificate is not null)
                certNames = CertificateDnsNames(new X509Certificate2(certificate));
            return errors == SslPolicyErrors.None;
        };
        try
        {
            // With Auto, MailKit uses TLS from the start on 465 and STARTTLS elsewhere when the
            // server offers it.
            await client.ConnectAsync(c.Host, c.Port, SecureSocketOptions.Auto, ct);
            // 暗号化されていない接続や、認証を提示しないサーバーでは認証せず落とす
            if (!client.IsSecure ||
                !client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                return new ProbeResult(ProbeStatus.ConnectFailed);
            await client.AuthenticateAsync(c.Username, SmtpConnection.NormalizePassword(c.Host, password), ct);
            await client.DisconnectAsync(true, ct);
            return new ProbeResult(ProbeStatus.Success);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (SmtpErrorDescriber.IsAuthenticationFailure(ex))
        {
            return new ProbeResult(ProbeStatus.AuthFailed, ex);
        }
        catch (MailKit.Security.SslHandshakeException ex) when
            (certErrors == SslPolicyErrors.RemoteCertificateNameMismatch && certNames.Count > 0)
        {
            return new ProbeResult(ProbeStatus.CertNameMismatch, ex, certNames);
        }
        catch (Exception ex) { return new ProbeResult(ProbeStatus.ConnectFailed, ex); }
    }

    /// <summary>
    /// Takes DNS names from the subject alternative name extension, falling back to the subject's
    /// DNS name only when there are none.
    /// </summary>
    private static IReadOnlyList<string> CertificateDnsNames(X509Certificate2 cert)
    {
        var names = new List<string>();
        foreach (var extension in cert.Extensions)
            if (extension is X509SubjectAlternativeNameExtension san)
                names.AddRange(san.EnumerateDnsNames());
        if (names.Count == 0)
        {
            var cn = cert.GetNameInfo(X509NameType.DnsName, false);
            if (cn is { Length: > 0 })
                names.Add(cn);
        }
        // Wildcards are dropped because they cannot be connected to; at most three distinct names
        // are kept, which caps how many candidates one mismatch can insert.
        return names.Where(n => !n.StartsWith("*.", StringComparison.Ordinal))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();
    }

    /// <summary>
    /// ConnectFailed covers unreachable hosts, unencrypted connections, servers without AUTH and
    /// every other error.
    /// </summary>
    internal enum ProbeStatus { Success, AuthFailed, CertNameMismatch, ConnectFailed }

    /// <summary>
    /// CertificateNames is set only for CertNameMismatch and Error is set for every failure status.
    /// </summary>
    internal sealed record ProbeResult(ProbeStatus Status, Exception? Error = null,
        IReadOnlyList<string>? CertificateNames = null);
}
