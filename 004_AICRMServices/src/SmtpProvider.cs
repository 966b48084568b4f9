/*
 * Resolves outgoing-mail server candidates for an address. A case-insensitive domain table, built
 * once when the type initializes, merges fixed presets with ISP presets and falls back to suffix
 * matching for subdomains. Mail-exchange host names are checked separately against an ordered
 * suffix list. Candidates built from either source are always marked Trusted.
 */
namespace AI_CRM.Services;

/// <summary>
/// SMTP カタログ解決の戻り値。接続先ホスト・ポート・ログイン名・プロバイダ名と、
/// プリセットから来た候補かどうか(<see cref="Trusted"/>)、利用者向けの案内(<see cref="Notice"/>)を持ちます。
/// </summary>
internal sealed record SmtpCandidate(
	string Host,
	int Port,
	string Username,
	string? ProviderName = null,
	bool Trusted = false,
	string? Notice = null);

/// <summary>
/// 登録済みプロバイダの 1 件。
/// 送信に使えないプロバイダは <see cref="Unusable"/> に利用者向けの説明を入れます。
/// </summary>
internal sealed record SmtpPreset(
	string ProviderName,
	string Host,
	int Port,
	AI_CRM.Services.SmtpUsernameKind UsernameKind = AI_CRM.Services.SmtpUsernameKind.Email,
	string? Notice = null,
	string? Unusable = null,
	bool IsCarrier = false)
{
	/// <summary>
	/// このプリセットから SMTP 候補を作ります。
	/// ログイン名は <paramref name="username"/> を優先し、無ければ <see cref="UsernameKind"/> に従って
	/// ローカル部かメールアドレス全体を使います。
	/// </summary>
	public SmtpCandidate ToCandidate(string email, string local, string? username)
		=> new(
			Host,
			Port,
			username ?? (UsernameKind == AI_CRM.Services.SmtpUsernameKind.LocalPart ? local : email),
			ProviderName,
			Trusted: true,
			Notice);
}

/// <summary>
/// 内蔵の SMTP プロバイダ表。
/// メールアドレスのドメインや MX ホスト名から、接続すべきメールサーバの候補を引きます。
/// </summary>
internal static class SmtpProviderCatalog
{
	/// <summary>
	/// Static initializers run in textual order, so this table is built before ByMxSuffix is
	/// assigned, and the builder must not read ByMxSuffix.
	/// </summary>
	private static readonly Dictionary<string, SmtpPreset> ByEmailDomain = BuildEmailDomainPresets();

	private const string CarrierMailWarning
		= "※携帯電話会社のメールは1日に送れる数が少なく、一斉メールには向きません。Gmail や会社のメールアドレスのご利用をおすすめします。";

	private static Dictionary<string, SmtpPreset> BuildEmailDomainPresets()
	{
		var presets = new Dictionary<string, SmtpPreset>(StringComparer.OrdinalIgnoreCase);
		void Add(SmtpPreset preset, params string[] domains)
		{
			foreach (var domain in domains)
			{
				// The indexer is used instead of Add, so a repeated domain replaces the earlier
				// preset rather than throwing.
				presets[domain] = preset;
			}
		}

		Add(new SmtpPreset("Gmail", "smtp.gmail.com", 587), "gmail.com", "googlemail.com");
		// These domains still resolve to a preset, so a lookup returns the refusal text in
		// Unusable instead of null.
		Add(
			new SmtpPreset(
				"Outlook.com",
				"smtp-mail.outlook.com",
				587,
				Unusable: "Outlook.com（hotmail・outlook.jp など）は、"
					+ "Microsoft の方針により、パスワードでメールソフトから送信することができなくなりました。"
					+ "Gmail や会社のメールアドレスをお使いいただくか、運営にご相談ください。"),
			"outlook.com", "outlook.jp", "hotmail.com", "hotmail.co.jp", "live.com", "live.jp", "msn.com");
		Add(
			new SmtpPreset(
				"Yahoo!メール",
				"smtp.mail.yahoo.co.jp",
				465,
				Notice: "Yahoo!メールの設定で「Yahoo! JAPAN公式サービス以外からのアクセスも有効にする」をオンにしてから、もう一度お試しください。"),
			"yahoo.co.jp", "ymail.ne.jp");
		Add(
			new SmtpPreset(
				"iCloud メール",
				"smtp.mail.me.com",
				587,
				Notice: "Apple アカウントのページで「App 用パスワード」を発行し、パスワード欄に入れてください。"),
			"icloud.com", "me.com", "mac.com");

		// This runs after the fixed presets, so an ISP entry for the same domain overrides them.
		foreach (var (domain, preset) in IspPresets.All)
		{
			presets[domain] = preset;
		}

		return presets;
	}

	/// <summary>
	/// メールアドレスのドメインからプリセットを引きます。
	/// 完全一致が無ければ ISP の接尾辞で探し、どれにも当たらなければ null を返します。
	/// </summary>
	public static SmtpPreset? PresetForEmailDomain(string domain)
	{
		if (ByEmailDomain.TryGetValue(domain, out var preset))
		{
			return preset;
		}

		// サブドメイン付きのドメインは接尾辞で解決します。
		foreach (var (suffix, suffixPreset) in IspPresets.BySuffix)
		{
			// The leading dot means "mail.example.ne.jp" matches the suffix "example.ne.jp" but
			// "badexample.ne.jp" does not. A domain equal to the suffix matches only through the
			// dictionary above.
			if (domain.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))
			{
				return suffixPreset;
			}
		}

		return null;
	}

	/// <summary>
	/// 携帯電話会社のドメインなら送信数の少なさを知らせる警告文を、それ以外は null を返します。
	/// </summary>
	public static string? CarrierWarning(string domain)
	{
		// Either source is enough: a listed carrier domain, or any preset flagged IsCarrier,
		// including one found by suffix.
		bool isCarrier =
			IspPresets.CarrierDomains.Contains(domain)
			|| PresetForEmailDomain(domain)?.IsCarrier == true;
		return isCarrier ? CarrierMailWarning : null;
	}

	/// <summary>
	/// 手動設定しかできないドメインの案内文を返します。該当しなければ null です。
	/// </summary>
	public static string? ManualOnlyGuidance(string domain)
	{
		// This is an exact match only, so unlike PresetForEmailDomain, subdomains get no guidance.
		return IspPresets.ManualOnly.TryGetValue(domain, out var guidance) ? guidance : null;
	}

	/// <summary>
	/// MX ホスト名の接尾辞からホスティング事業者を判定し、SMTP 候補を返します。
	/// 該当しなければ null です。
	/// </summary>
	public static SmtpCandidate? ForMxHost(string mxHost, string email)
	{
		// Rows are tested in array order and the first match wins. For "www1.sakura.ne.jp" the
		// matching row has no SMTP host, so the candidate uses host "www1.sakura.ne.jp", port 587,
		// and the whole email as the login.
		foreach (var (suffix, provider, smtpHost, port) in ByMxSuffix)
		{
			// Equality or a dot-prefixed suffix is required, so "aspmx.l.google.com" matches while
			// "notgoogle.com" does not.
			if (mxHost.Equals(suffix, StringComparison.OrdinalIgnoreCase)
				|| mxHost.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))
			{
				// smtpHost が null なら MX ホストをそのまま接続先にします。
				return new SmtpCandidate(smtpHost ?? mxHost, port, email, provider, Trusted: true);
			}
		}

		// ProviderNameForHost reports an unknown host through this null, and only reads
		// ProviderName.
		return null;
	}

	/// <summary>ホスト名から事業者名を返します。該当しなければ null です。</summary>
	public static string? ProviderNameForHost(string host) => ForMxHost(host, string.Empty)?.ProviderName;

	/// <summary>
	/// MX 接尾辞ごとの事業者名・SMTP ホスト・ポート。SMTP ホストが null の行は MX ホストに接続します。
	/// </summary>
	private static readonly (string MxSuffix, string Provider, string? SmtpHost, int Port)[] ByMxSuffix
		= {
			("google.com", "Google Workspace", "smtp.gmail.com", 587),
			("googlemail.com", "Google Workspace", "smtp.gmail.com", 587),
			("outlook.com", "Microsoft 365", "smtp.office365.com", 587),
			("conoha.ne.jp", "ConoHa WING", null, 587),
			("xserver.jp", "エックスサーバー", null, 587),
			("sakura.ne.jp", "さくらのレンタルサーバ", null, 587),
			("gmoserver.jp", "お名前.com レンタルサーバー", null, 587),
			("lolipop.jp", "ロリポップ！", "smtp.lolipop.jp", 587),
			("heteml.jp", "heteml", null, 587),
			("kagoya.net", "KAGOYA", null, 587)
		};
}
