/*
 * Holds fixed lookup data that maps mail domains to outgoing (SMTP) presets for Japanese mobile
 * carriers and ISPs. All lists exact domain keys. BySuffix lists suffixes for addresses on
 * subdomains and reuses the same preset instances, so both lookups give equal settings. ManualOnly
 * maps domains to guidance text in place of settings, and CarrierDomains marks mobile carrier
 * domains. The class holds no matching logic. The dictionary and the set compare without regard to
 * case, but the two arrays carry no comparer, so the caller decides how keys are compared.
 */
namespace AI_CRM.Services;

/// <summary>
/// ドメイン → キャリア・プロバイダーの送信設定の対応を 1 か所にまとめた純データ。
/// </summary>
internal static class IspPresets
{
    private const SmtpUsernameKind Email = SmtpUsernameKind.Email;
    private const SmtpUsernameKind SeparateId = SmtpUsernameKind.SeparateId;

    /// <summary>
    /// One guidance text is shared by "au.com" and "ezweb.ne.jp" in ManualOnly. Both domains are
    /// also in CarrierDomains, but neither has an SMTP preset.
    /// </summary>
    private const string AuMail =
        "au のメールは、au ID でログインして表示される「メール設定情報」に、送信サーバー・ユーザー名・パスワードが書かれています（iPhone は SMS で届く URL から表示）。その値を、下の「手動で設定する」にそのまま入れてください。";

    /// <summary>
    /// Docomo is the only carrier with a full preset. It uses a separate ID rather than the
    /// address, and its note describes the setup needed first. "docomo.ne.jp" is in All and
    /// CarrierDomains but not in BySuffix, so only the exact domain matches.
    /// </summary>
    private static readonly SmtpPreset Docomo =
        new SmtpPreset(
            "ドコモメール", "smtp.spmode.ne.jp", 465, SmtpUsernameKind.SeparateId,
            "ドコモメールをメールソフトから使うには、事前の設定が必要です。My docomo の「メール設定」で「dアカウントでドコモメールを利用する」をオンにし（スマホのドコモ回線から。Wi-Fi は切ってください）、「IMAP用ID・パスワードの確認」に表示されるユーザーIDとパスワードを入れてください。",
            null,
            true);

    /// <summary>
    /// This field and the others below are named so the same instance can appear in both All and
    /// BySuffix. For example, "x.plala.or.jp" and "plala.or.jp" resolve to one Plala preset.
    /// </summary>
    private static readonly SmtpPreset Plala =
        new SmtpPreset("ぷらら", "secure.plala.or.jp", 465, SmtpUsernameKind.Email);

    private static readonly SmtpPreset HiHo =
        new SmtpPreset("hi-ho", "hi-ho.mose-mail.jp", 465, SmtpUsernameKind.Email);

    /// <summary>
    /// BbExcite appears only in BySuffix, so "bbexcite.jp" is reached through suffix matching
    /// alone.
    /// </summary>
    private static readonly SmtpPreset BbExcite =
        new SmtpPreset("BB.excite", "mbox.mose-mail.jp", 465, SmtpUsernameKind.Email);

    /// <summary>
    /// So-net is the only preset here on port 587. The others use 465, except the SoftBank entry in
    /// All, which has an empty host, port 0 and a note saying mail cannot be sent.
    /// </summary>
    private static readonly SmtpPreset SoNet =
        new SmtpPreset("So-net", "mail.so-net.ne.jp", 587, SmtpUsernameKind.Email);

    private static readonly SmtpPreset Commufa =
        new SmtpPreset("コミュファ光", "smtp.commufa.jp", 465, SmtpUsernameKind.Email);

    private static readonly SmtpPreset Biglobe =
        new SmtpPreset("BIGLOBE", "mail.biglobe.ne.jp", 465, SmtpUsernameKind.Email);

    private static readonly SmtpPreset Ocn =
        new SmtpPreset("OCN", "smtp.ocn.ne.jp", 465, SmtpUsernameKind.Email);

    /// <summary>
    /// ドメインと送信設定の対応表。
    /// </summary>
    public static readonly (string Key, SmtpPreset Preset)[] All =
    {
        ("docomo.ne.jp", Docomo),
        ("plala.or.jp", Plala),
        ("eonet.ne.jp", new SmtpPreset("eo", "smtps.eonet.ne.jp", 465, SmtpUsernameKind.Email)),
        ("jcom.zaq.ne.jp", new SmtpPreset("J:COM", "smtpa.jcom.zaq.ne.jp", 465, SmtpUsernameKind.Email)),
        ("jcom.home.ne.jp", new SmtpPreset("J:COM", "smtpa.jcom.zaq.ne.jp", 465, SmtpUsernameKind.Email)),
        ("hi-ho.ne.jp", HiHo),
        ("so-net.ne.jp", SoNet),
        ("commufa.jp", Commufa),
        ("nifty.com", new SmtpPreset("@nifty", "smtp.nifty.com", 465, SmtpUsernameKind.Email)),
        ("biglobe.ne.jp", Biglobe),
        ("ocn.ne.jp", Ocn),
        ("ybb.ne.jp", new SmtpPreset("Yahoo! BB", "ybbsmtp.mail.yahoo.co.jp", 465, SmtpUsernameKind.SeparateId,
            Notice: "ユーザーIDには、お申し込み時に通知された Yahoo! JAPAN ID を小文字で入れてください。" +
                  "先に Yahoo!メールへログインし、BB 会員のマークが表示されることもご確認ください。")),
        ("asahi-net.or.jp", new SmtpPreset("ASAHIネット", "mail.asahi-net.or.jp", 465, SmtpUsernameKind.SeparateId,
            Notice: "ユーザーIDには ASAHIネットID（例: ab4t-ash）を入れてください。")),
        ("odn.ne.jp", new SmtpPreset("ODN", "smtpssl.odn.ne.jp", 465, SmtpUsernameKind.SeparateId,
            Notice: "ユーザーIDには、ODN の登録証に書かれた「メールID」を入れてください。")),
        ("softbank.ne.jp", new SmtpPreset("ソフトバンク（S!メール）", "", 0, SmtpUsernameKind.Email, null,
            "ソフトバンクの S!メール（@softbank.ne.jp）は、メールソフトから送信することができません。Gmail や会社のメールアドレスをお使いください。",
            true)),
    };

    /// <summary>
    /// サブドメイン照合（接尾一致）に使う、接尾辞と送信設定の対応表。
    /// </summary>
    public static readonly (string Suffix, SmtpPreset Preset)[] BySuffix =
    {
        ("plala.or.jp", Plala),
        ("hi-ho.ne.jp", HiHo),
        ("bbexcite.jp", BbExcite),
        ("so-net.ne.jp", SoNet),
        ("commufa.jp", Commufa),
        ("biglobe.ne.jp", Biglobe),
        ("ocn.ne.jp", Ocn),
    };

    /// <summary>送信設定を自動では決めず、案内だけにするドメイン。</summary>
    public static readonly Dictionary<string, string> ManualOnly =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["au.com"] = AuMail,
            ["ezweb.ne.jp"] = AuMail,
            ["wakwak.com"] = "WAKWAK のメールは、送信サーバーの名前がご契約ごとに違います。「契約内容のご案内」に書かれている送信（SMTP）サーバー名を、下の「手動で設定する」に入れてください（ポートは 465）。",
            ["zaq.ne.jp"] = "ZAQ のメールは、ご加入のケーブルテレビ局によって送信サーバーが違います。ケーブルテレビ局からの案内に書かれている送信（SMTP）サーバー名を、下の「手動で設定する」に入れてください。",
        };

    /// <summary>携帯キャリアのドメイン集合。</summary>
    public static readonly HashSet<string> CarrierDomains =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "docomo.ne.jp",
            "au.com",
            "ezweb.ne.jp",
            "softbank.ne.jp",
            "i.softbank.jp",
        };
}
