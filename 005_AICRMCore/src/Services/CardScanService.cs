/*
 * Turns business-card photos, self-introduction sheets, participant-list images, CSV rosters and
 * name lists into structured contact data by posting them to the aggregation server's /v1/scan and
 * /v1/scan-text endpoints. Each public method picks a scan type and a long-edge limit, loads the
 * file through LoadScanPayloadAsync, and sends it through PostAggregationAsync. That method checks
 * the licence status, attaches Bearer or device authentication, turns HTTP failures into
 * exceptions and copies returned quota figures into the shared IScanQuotaState. The text that
 * comes back is parsed by DeserializeJson, which strips code fences, cuts out the JSON and
 * salvages truncated arrays. Card scans also read QR codes on a background task while the request
 * is in flight, then merge those results into the SNS fields after parsing.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using AI_CRM.Core.Domain.Results;
using AI_CRM.Core.Exceptions;
using AI_CRM.Core.Interfaces;

namespace AI_CRM.Core.Services;

/// <summary>
/// 名刺などの画像を解析し、連絡先情報を抽出するサービス。
/// クライアントから AI サービスを直接叩かず、AI-CRM-Aggregation の POST /v1/scan・/v1/scan-text に委譲する。
/// ライセンスが紐づいていれば Authorization Bearer、未紐づけは X-Device-Id で認証する。
///
/// AI呼び出し金額の最小化:
///   - 送信前に <see cref="IScanImageOptimizer"/> で長辺を上限以下へ縮小する。
///   - 取り込み（AnalyzeBusinessCardForImportAsync など）は冪等キー（Idempotency-Key）を
///     付けて送る（同一キーの同時送信・再送による二重計上を防ぐ）。
/// </summary>
public class CardScanService : ICardScanService
{
    private readonly HttpClient _httpClient;
    private readonly ISecureSettingsService _secureSettings;
    private readonly IScanImageOptimizer _imageOptimizer;
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Shared quota state, written only from PostAggregationAsync's paths: a success body carrying
    /// a "scan" object, or a 402 response, which always records zero remaining.
    /// </summary>
    private readonly IScanQuotaState _scanQuotaState;
    /// <summary>
    /// Supplies the fingerprint sent as X-Device-Id when no licence key is active.
    /// </summary>
    private readonly IMachineIdentityService _machine;
    private readonly IQrCodeReader _qrCodeReader;

    /// <summary>
    /// Used when the aggregation_base_url setting is blank or whitespace. ResolveAggregationBaseUrl
    /// strips trailing slashes from either source before endpoint paths are appended.
    /// </summary>
    private const string DefaultAggregationBaseUrl = "https://api.cardscan.example";

    /// <summary>ISecureSettingsService の設定キー: コンシューマAPI（Aggregation）のベースURL。</summary>
    private const string AggregationBaseUrlSetting = "aggregation_base_url";

    // AI 読取回数の記録用 scanType。AI-CRM-Aggregation 側の scanType と一致させる。
    private const string ScanTypeBusinessCard = "business_card";
    /// <summary>
    /// Sent as the "type" field of the JSON body. The server sees only this string, so renaming a
    /// constant changes which scan type the server records.
    /// </summary>
    private const string ScanTypeBusinessCardBothSides = "business_card_both_sides";
    private const string ScanTypeBusinessCardsMulti = "business_cards_multi";
    private const string ScanTypePersonalSheet = "personal_sheet";
    private const string ScanTypeParticipantList = "participant_list";
    private const string ScanTypeParticipantCsv = "participant_csv";
    private const string ScanTypeKanaGenerate = "kana_generate";

    /// <summary>
    /// 読み仮名一括生成（kana_generate）が1リクエストで受け付ける最大件数。
    /// 呼び出し側はこの件数に分割して送ること。
    /// </summary>
    private const int KanaGenerateMaxNames = 50;

    /// <summary>
    /// 名刺スキャンの送信時の長辺上限（px）。
    /// 縮小処理は <see cref="IScanImageOptimizer"/> 側に持ち、ここは画像の種類ごとの値だけを決める。
    /// </summary>
    private const int CardMaxLongEdge = 1000;

    /// <summary>
    /// 情報量が多いリスト画像（参加者一覧）の長辺上限（px）。
    /// 参加者一覧は1行分の文字が小さく、長辺1000pxへの縮小では文字がつぶれて読めなくなるため、
    /// 上限を1240pxとする。
    /// </summary>
    private const int DenseListMaxLongEdge = 1240;

    /// <summary>名刺プロンプト: "sns"オブジェクトの "others" には主要SNS6種（line/facebook/instagram/youtube/twitter/linkedin）との排他を指示する。</summary>
    private const string SnsOthersRule = "・sns.othersには、line/facebook/instagram/youtube/twitter/linkedin以外のSNS・メッセージングアカウント（TikTok、Threads、note、Chatwork IDなど）のURLまたはハンドルだけを、「TikTok: @taro」「https://note.com/taro」のような形式で1アカウント1要素で入れる。"
        + "・住所・営業所・FAX・例会・会場・開催日・所属団体・役職・パートナー・実績・英語表記など、SNSアカウントでない記載はsns.othersに入れない（他の項目にも該当しなければ出力しない）。該当が無ければsns.othersは空配列にする。";

    /// <summary>
    /// Asks for one JSON object per card. Emails and phones are arrays and SNS handles sit in a
    /// nested sns object; the shared SnsOthersRule text is spliced in just before the closing
    /// output instructions.
    /// </summary>
    private const string BusinessCardPrompt =
        "以下の名刺画像から情報をJSONで抽出してください。形式: {\"lastName\":\"\",\"firstName\":\"\",\"lastNameKana\":\"\",\"firstNameKana\":\"\",\"company\":\"\",\"title\":\"\",\"emails\":[],\"phones\":[],\"address\":\"\",\"prefecture\":\"\",\"city\":\"\",\"url\":\"\",\"industryCategory\":\"\",\"industryDetail\":\"\",\"sns\":{\"line\":null,\"facebook\":null,\"instagram\":null,\"youtube\":null,\"twitter\":null,\"linkedin\":null,\"others\":[]}}"
        + "住所(address)から都道府県と市町村も分離して抽出してください。都道府県は『東京都』『大阪府』等の正式表記、市町村は『新宿区』『横浜市』等。住所が無い・判断できない場合は空文字にしてください。"
        + "読み仮名の抽出ルール: lastNameKana/firstNameKanaには姓・名の読み仮名を全角カタカナで入れてください。ヒントの優先順位: (1) 紙面のふりがな・ルビ表記 (2) ローマ字併記（名刺裏面の英語表記を含む。例: Taro Yamada → lastNameKanaはヤマダ、firstNameKanaはタロウ） (3) メールアドレスのローカル部（例: hiroko.tanaka@... なら「裕子」の読みはヒロコと確定）。ヒントが無い場合は最も一般的な読みを推定してください。日本語名でない（アルファベット氏名等）場合や判断できない場合は空文字にしてください。"
        + "industryCategoryフィールドの抽出ルール: 以下の大分類から最も近いものを1つ選んでください: IT・通信 / 製造 / 建設・不動産 / 医療・ヘルスケア / 金融・保険 / 小売・流通 / 飲食 / 美容・サービス / 教育 / 士業 / コンサルティング / 広告・メディア / 運輸・物流 / 農林水産 / エネルギー / 公務・団体 / 旅行・ホスピタリティ / その他。判断できない場合は空文字。"
        + "industryDetailフィールドの抽出ルール: 会社名・役職・業務内容から、できるだけ具体的な業種名を入力してください。例（士業系）: 弁護士/税理士/社会保険労務士/公認会計士/司法書士/行政書士/弁理士。例（製造系）: 印刷業/精密機器製造/自動車部品製造/食品製造/化学品製造/電子部品製造。例（建設・不動産系）: 建設業/土木工事/不動産売買/不動産賃貸/リフォーム業。例（医療・ヘルスケア系）: 病院/クリニック/歯科医院/調剤薬局/介護サービス/フィットネス。例（金融・保険系）: 銀行/証券会社/保険代理店/ファイナンシャルアドバイザー/投資会社。例（小売系）: 携帯電話販売/家電量販店/EC通販/スーパーマーケット/アパレル販売。例（飲食・サービス系）: レストラン/カフェ/美容院/エステサロン/ホテル/旅行代理店。例（メディア系）: 写真スタジオ/広告代理店/デザイン事務所/映像制作/出版社/PR会社。例（IT系）: Webシステム開発/スマートフォンアプリ開発/ITコンサルティング/クラウドサービス/AIソリューション。例（コンサルティング系）: 経営コンサルティング/人事コンサルティング/マーケティングコンサルティング。例（教育系）: 学習塾/専門学校/企業研修/eラーニング。例（その他）: 農業/運送業/倉庫業/NPO/社団法人/行政機関。業種が判断できない場合は空文字にしてください。"
        + "SNS抽出の注意事項: ・LINEアイコン・ロゴの隣にあるIDや文字列をlineに入れる。「LINE ID:」「LINE:」などのラベルに続くテキストも対象。・Instagramアイコン・ロゴの隣にある@ハンドルや文字列をinstagramに入れる。「@」で始まるユーザー名も対象。・FacebookのURLやID、YouTubeチャンネル、X/TwitterのIDも同様に検出。・LinkedInのURLやユーザーID（linkedin.com/in/xxxxの形式）を検出し、linkedinに入れる。・QRコードが印刷されている場合、その近くにプラットフォーム名やIDが書かれていれば抽出する。QRコード自体のデコードは不要。・URLの場合はそのまま入れる。@付きのハンドルもそのまま入れる。"
        + SnsOthersRule
        + "日英両対応。不明はnull。JSONのみ出力。";

    /// <summary>
    /// Same fields as the card schema plus businessDescription, strengths, needs, hobbies and
    /// freeText. Needs and hobbies are arrays that may be filled from bullets, keywords or prose.
    /// </summary>
    private const string PersonalSheetPrompt =
        "以下のビジネス交流会用自己紹介シートから情報をJSONで抽出してください。形式: {\"lastName\":\"\",\"firstName\":\"\",\"lastNameKana\":\"\",\"firstNameKana\":\"\",\"company\":\"\",\"title\":\"\",\"emails\":[],\"phones\":[],\"address\":\"\",\"prefecture\":\"\",\"city\":\"\",\"url\":\"\",\"industryCategory\":\"\",\"industryDetail\":\"\",\"sns\":{\"line\":null,\"facebook\":null,\"instagram\":null,\"youtube\":null,\"twitter\":null,\"linkedin\":null,\"others\":[]},\"businessDescription\":\"\",\"strengths\":\"\",\"needs\":[],\"hobbies\":[],\"freeText\":\"\"}"
        + "住所(address)から都道府県と市町村も分離して抽出してください。都道府県は『東京都』『大阪府』等の正式表記、市町村は『新宿区』『横浜市』等。住所が無い・判断できない場合は空文字にしてください。"
        + "読み仮名の抽出ルール: lastNameKana/firstNameKanaには姓・名の読み仮名を全角カタカナで入れてください。ヒントの優先順位: (1) 紙面のふりがな・ルビ表記 (2) ローマ字併記（名刺裏面の英語表記を含む。例: Taro Yamada → lastNameKanaはヤマダ、firstNameKanaはタロウ） (3) メールアドレスのローカル部（例: hiroko.tanaka@... なら「裕子」の読みはヒロコと確定）。ヒントが無い場合は最も一般的な読みを推定してください。日本語名でない（アルファベット氏名等）場合や判断できない場合は空文字にしてください。"
        + "industryCategoryフィールドの抽出ルール: 以下の大分類から最も近いものを1つ選んでください: IT・通信 / 製造 / 建設・不動産 / 医療・ヘルスケア / 金融・保険 / 小売・流通 / 飲食 / 美容・サービス / 教育 / 士業 / コンサルティング / 広告・メディア / 運輸・物流 / 農林水産 / エネルギー / 公務・団体 / 旅行・ホスピタリティ / その他。判断できない場合は空文字。"
        + "industryDetailフィールドの抽出ルール: 会社名・役職・業務内容から、できるだけ具体的な業種名を入力してください。例（士業系）: 弁護士/税理士/社会保険労務士/公認会計士/司法書士/行政書士。例（製造系）: 印刷業/精密機器製造/自動車部品製造/食品製造/電子部品製造。例（小売系）: 携帯電話販売/家電量販店/EC通販/アパレル販売。例（メディア系）: 写真スタジオ/広告代理店/デザイン事務所/映像制作/出版社。例（IT系）: Webシステム開発/スマートフォンアプリ開発/ITコンサルティング/クラウドサービス。例（その他）: 経営コンサルティング/学習塾/レストラン/美容院/病院/不動産売買/農業/運送業。業種が判断できない場合は空文字。"
        + "SNS抽出の注意事項: ・LINEアイコン・ロゴの隣にあるIDや文字列をlineに入れる。「LINE ID:」「LINE:」などのラベルに続くテキストも対象。・Instagramアイコン・ロゴの隣にある@ハンドルや文字列をinstagramに入れる。・LinkedInのURLやユーザーID（linkedin.com/in/xxxxの形式）を検出し、linkedinに入れる。・QRコードが印刷されている場合、その近くにプラットフォーム名やIDが書かれていれば抽出する。"
        + SnsOthersRule
        + "needsとhobbiesは箇条書き・キーワード・文章のいずれかで記載されている場合があります。不明はnull。JSONのみ出力。";

    /// <summary>
    /// Asks for a JSON array with one element per row. Unlike the card schemas, email and phone are
    /// single strings here, and introducer holds the name from the rightmost column, kept apart
    /// from the person's own name.
    /// </summary>
    private const string ParticipantListPrompt =
        "以下の参加者一覧の画像から全参加者の情報を抽出し、JSON配列で返してください。"
        + "各要素: {\"lastName\":\"\",\"firstName\":\"\",\"lastNameKana\":\"\",\"firstNameKana\":\"\",\"company\":\"\",\"title\":\"\",\"email\":\"\",\"phone\":\"\",\"needs\":[],\"hobbies\":[],\"address\":\"\",\"prefecture\":\"\",\"city\":\"\",\"industryCategory\":\"\",\"industryDetail\":\"\",\"introducer\":\"\"}"
        + "【最重要・氏名と紹介者の取り違え防止】この参加者一覧（守成クラブ等）の表は、概ね次の列構成になっています: 『No. / T1 / T2 / イベント / 会場名 / 資格 / 氏名 / 会社名 / 役職 / 業務内容(趣味・繋がりたい業種・PR等) / 紹介者』。"
        + "氏名(lastName/firstName)は『氏名』列の人物を抽出してください。『氏名』列には、氏名の上にカタカナのふりがな（よみ）が併記されています（例: 上段『ニシムラ ミキ』・下段『西村 美紀』なら本人は西村 美紀）。このふりがなの有無が、本人の氏名を見分ける手がかりになります。"
        + "会社名は、その氏名のすぐ右隣の『会社名』列の値です。"
        + "表の『一番右端』にある『紹介者』列は、その参加者を『紹介した別人』であり、ふりがなは付いていません。紹介者の氏名を lastName/firstName（本人の氏名）として絶対に抽出しないでください。この『紹介者』列（その参加者を紹介した別人。ふりがな無し）の氏名は、本人の氏名ではなく introducer フィールドに入れてください。"
        + "introducer に入れた氏名を lastName/firstName（本人の氏名）に重複して入れてはいけません。紹介者は顧客本人として登録される情報ではありません。"
        + "本人の氏名は、屋号・ニックネーム・英字・記号などを含む非典型的な表記のことがあります（例: 『nana*』『BETTY』『ra ra』『空良』）。たとえ本人の氏名がそのような表記で、紹介者の方が一般的な日本人名に見えても、必ず『氏名』列（カタカナのふりがな＝よみが上に併記されている側）を本人(lastName/firstName)としてください。人名らしく見えるという理由で紹介者を本人にしてはいけません。"
        + "例: ある行の『氏名』欄が『nana*』（よみ『ナナ』）、同じ行の『紹介者』欄が『森田 健二』の場合、本人(lastName/firstName)は『nana*』、introducer は『森田 健二』です。森田 健二を本人として登録してはいけません。"
        + "必ず『行ごと』に読み取り、『同じ行』にある氏名・会社名・役職・業務内容を1人分として正確に対応付けてください。氏名と会社名が別人の組み合わせにならないよう、特に右端の紹介者列を本人の氏名と混同しないよう十分に注意してください。"
        + "『紹介者』列が無い形式の表（例: 『No. / 会場名 / 氏名 / 会社名 / 内容』）の場合は、その氏名列をそのまま本人として抽出してください。"
        + "「つながりたい人」「会いたい人」「紹介してほしい人」等の欄がある場合、その各項目を needs 配列に1要素ずつ入れてください。該当欄が無い・空の場合は空配列にしてください。"
        + "「趣味」「特技」「マイブーム」等の欄がある場合、その内容を hobbies 配列に入れてください。該当欄が無い・空の場合は空配列にしてください。"
        + "住所がある場合は address に入れ、address から都道府県と市町村も分離して抽出してください。都道府県は『東京都』『大阪府』等の正式表記を prefecture に、市町村は『新宿区』『横浜市』等を city に入れてください。住所が無い・判断できない場合は空文字にしてください。"
        + "読み仮名の抽出ルール: 『氏名』列の上段に併記されているカタカナのふりがな（よみ）を姓と名に分け、そのまま lastNameKana/firstNameKana に入れてください（例: 上段『ニシムラ ミキ』・下段『西村 美紀』なら lastNameKana はニシムラ、firstNameKana はミキ）。ふりがなが無い場合は最も一般的な読みを全角カタカナで推定し、日本語名でない（アルファベット氏名等）場合や判断できない場合は空文字にしてください。"
        + "industryCategoryフィールドの抽出ルール: 以下の大分類から最も近いものを1つ選んでください: IT・通信 / 製造 / 建設・不動産 / 医療・ヘルスケア / 金融・保険 / 小売・流通 / 飲食 / 美容・サービス / 教育 / 士業 / コンサルティング / 広告・メディア / 運輸・物流 / 農林水産 / エネルギー / 公務・団体 / 旅行・ホスピタリティ / その他。判断できない場合は空文字。"
        + "industryDetailフィールドの抽出ルール: 会社名・役職・業務内容から、できるだけ具体的な業種名を入力してください。例（士業系）: 弁護士/税理士/社会保険労務士/公認会計士/司法書士/行政書士/弁理士。例（製造系）: 印刷業/精密機器製造/自動車部品製造/食品製造/化学品製造/電子部品製造。例（建設・不動産系）: 建設業/土木工事/不動産売買/不動産賃貸/リフォーム業。例（医療・ヘルスケア系）: 病院/クリニック/歯科医院/調剤薬局/介護サービス/フィットネス。例（金融・保険系）: 銀行/証券会社/保険代理店/ファイナンシャルアドバイザー/投資会社。例（小売系）: 携帯電話販売/家電量販店/EC通販/スーパーマーケット/アパレル販売。例（飲食・サービス系）: レストラン/カフェ/美容院/エステサロン/ホテル/旅行代理店。例（メディア系）: 写真スタジオ/広告代理店/デザイン事務所/映像制作/出版社/PR会社。例（IT系）: Webシステム開発/スマートフォンアプリ開発/ITコンサルティング/クラウドサービス/AIソリューション。例（コンサルティング系）: 経営コンサルティング/人事コンサルティング/マーケティングコンサルティング。例（教育系）: 学習塾/専門学校/企業研修/eラーニング。例（その他）: 農業/運送業/倉庫業/NPO/社団法人/行政機関。業種が判断できない場合は空文字にしてください。"
        + "表形式・リスト形式など様々なレイアウトに対応してください。JSONのみ出力。";

    /// <summary>
    /// Demands an array even for a single card. Each element adds a box of normalised 0–1
    /// coordinates marking the card's position in the photo.
    /// </summary>
    private const string MultipleBusinessCardsPrompt =
        "この画像にはスマートフォンで一度に撮影された複数枚の名刺が含まれている可能性があります。"
        + "画像内に写っているすべての名刺を検出し、各名刺の情報をJSON配列で返してください。名刺が1枚だけの場合でも配列形式（要素1つ）で返してください。"
        + "各要素の形式: {\"lastName\":\"\",\"firstName\":\"\",\"lastNameKana\":\"\",\"firstNameKana\":\"\",\"company\":\"\",\"title\":\"\",\"emails\":[],\"phones\":[],\"address\":\"\",\"prefecture\":\"\",\"city\":\"\",\"url\":\"\",\"industryCategory\":\"\",\"industryDetail\":\"\",\"sns\":{\"line\":null,\"facebook\":null,\"instagram\":null,\"youtube\":null,\"twitter\":null,\"linkedin\":null,\"others\":[]},\"box\":{\"x\":0.0,\"y\":0.0,\"width\":0.0,\"height\":0.0}}"
        + "住所(address)から都道府県と市町村も分離して抽出してください。都道府県は『東京都』『大阪府』等の正式表記、市町村は『新宿区』『横浜市』等。住所が無い・判断できない場合は空文字にしてください。"
        + "読み仮名の抽出ルール: lastNameKana/firstNameKanaには姓・名の読み仮名を全角カタカナで入れてください。ヒントの優先順位: (1) 紙面のふりがな・ルビ表記 (2) ローマ字併記（名刺裏面の英語表記を含む。例: Taro Yamada → lastNameKanaはヤマダ、firstNameKanaはタロウ） (3) メールアドレスのローカル部（例: hiroko.tanaka@... なら「裕子」の読みはヒロコと確定）。ヒントが無い場合は最も一般的な読みを推定してください。日本語名でない（アルファベット氏名等）場合や判断できない場合は空文字にしてください。"
        + "industryCategoryフィールドの抽出ルール: 以下の大分類から最も近いものを1つ選んでください: IT・通信 / 製造 / 建設・不動産 / 医療・ヘルスケア / 金融・保険 / 小売・流通 / 飲食 / 美容・サービス / 教育 / 士業 / コンサルティング / 広告・メディア / 運輸・物流 / 農林水産 / エネルギー / 公務・団体 / 旅行・ホスピタリティ / その他。判断できない場合は空文字。"
        + "industryDetailフィールドの抽出ルール: 会社名・役職・業務内容から、できるだけ具体的な業種名を入力してください。例（士業系）: 弁護士/税理士/社会保険労務士/公認会計士/司法書士/行政書士/弁理士。例（製造系）: 印刷業/精密機器製造/自動車部品製造/食品製造/化学品製造/電子部品製造。例（建設・不動産系）: 建設業/土木工事/不動産売買/不動産賃貸/リフォーム業。例（医療・ヘルスケア系）: 病院/クリニック/歯科医院/調剤薬局/介護サービス/フィットネス。例（金融・保険系）: 銀行/証券会社/保険代理店/ファイナンシャルアドバイザー/投資会社。例（小売系）: 携帯電話販売/家電量販店/EC通販/スーパーマーケット/アパレル販売。例（飲食・サービス系）: レストラン/カフェ/美容院/エステサロン/ホテル/旅行代理店。例（メディア系）: 写真スタジオ/広告代理店/デザイン事務所/映像制作/出版社/PR会社。例（IT系）: Webシステム開発/スマートフォンアプリ開発/ITコンサルティング/クラウドサービス/AIソリューション。例（コンサルティング系）: 経営コンサルティング/人事コンサルティング/マーケティングコンサルティング。例（教育系）: 学習塾/専門学校/企業研修/eラーニング。例（その他）: 農業/運送業/倉庫業/NPO/社団法人/行政機関。業種が判断できない場合は空文字にしてください。"
        + "SNS抽出の注意事項: ・LINEアイコン・ロゴの隣にあるIDや文字列をlineに入れる。「LINE ID:」「LINE:」などのラベルに続くテキストも対象。・Instagramアイコン・ロゴの隣にある@ハンドルや文字列をinstagramに入れる。「@」で始まるユーザー名も対象。・FacebookのURLやID、YouTubeチャンネル、X/TwitterのIDも同様に検出。・LinkedInのURLやユーザーID（linkedin.com/in/xxxxの形式）を検出し、linkedinに入れる。・QRコードが印刷されている場合、その近くにプラットフォーム名やIDが書かれていれば抽出する。QRコード自体のデコードは不要。・URLの場合はそのまま入れる。@付きのハンドルもそのまま入れる。"
        + SnsOthersRule
        + "各名刺の画像内での位置を box に正規化座標（画像の左上を(0,0)、右下を(1,1)とした割合）で返してください。x,yは名刺の左上隅、width,heightは名刺の幅と高さです。名刺全体が確実に含まれるよう、やや余裕を持たせた矩形にしてください。"
        + "日英両対応。不明はnull。JSONのみ出力（必ず配列形式）。";

    /// <summary>
    /// Stores the dependencies without checking them, so a null dependency only fails when a method
    /// first uses it.
    /// </summary>
    public CardScanService(HttpClient httpClient, ISecureSettingsService secureSettings, IScanImageOptimizer imageOptimizer, ILicenseService licenseService, IScanQuotaState scanQuotaState, IMachineIdentityService machine, IQrCodeReader qrCodeReader)
    {
        _httpClient = httpClient;
        _secureSettings = secureSettings;
        _imageOptimizer = imageOptimizer;
        _licenseService = licenseService;
        _scanQuotaState = scanQuotaState;
        _machine = machine;
        _qrCodeReader = qrCodeReader;
    }

    /// <summary>
    /// Passes a null key, so PostAggregationAsync omits the Idempotency-Key header for this path.
    /// </summary>
    public Task<BusinessCardExtractResult?> AnalyzeBusinessCardAsync(string imagePath) =>
        ExtractBusinessCardAsync(imagePath, idempotencyKey: null);

    /// <summary>取り込み用の解析。冪等キー（登録キーと同値）を付けて送り、
    /// 同一キーの同時送信・再送による二重計上を防ぐ。</summary>
    public Task<BusinessCardExtractResult?> AnalyzeBusinessCardForImportAsync(string imagePath, string idempotencyKey)
    {
        // A null, empty or whitespace key is rejected before any file is read or the QR task is
        // started.
        if (string.IsNullOrWhiteSpace(idempotencyKey))
            throw new ArgumentException("冪等キー（captureId）は必須です", nameof(idempotencyKey));
        return ExtractBusinessCardAsync(imagePath, idempotencyKey);
    }

    /// <summary>
    /// 表面・裏面の画像2枚を送り、同一人物として解析する（business_card_both_sides・1人分・1読み取りカウント）。
    /// 応答を1人分の結果として解釈できない場合は <see cref="BothSidesNotMergedException"/> を投げる。
    /// </summary>
    public async Task<BusinessCardExtractResult?> AnalyzeBusinessCardBothSidesAsync(string frontImagePath, string backImagePath)
    {
        // Both paths are checked before the QR task starts, so a bad argument throws without any
        // background work or network call.
        if (string.IsNullOrWhiteSpace(frontImagePath))
            throw new ArgumentException("表面の画像パスは必須です", nameof(frontImagePath));
        if (string.IsNullOrWhiteSpace(backImagePath))
            throw new ArgumentException("裏面が無い場合は AnalyzeBusinessCardAsync（1枚・1カウント）を使ってください", nameof(backImagePath));

        // QRコードの読み取りは AI 解析と並行して行い、読み取れた結果を QrSnsMerger で反映する。
        // QR読み取りの失敗は解析を止めない。
        var qrTask = ReadQrCodesAsync(frontImagePath, backImagePath);
        // The images load one after the other, and the array keeps the front first and the back
        // second. A failure loading either file throws before anything is sent.
        var front = await LoadScanPayloadAsync(frontImagePath, CardMaxLongEdge);
        var back = await LoadScanPayloadAsync(backImagePath, CardMaxLongEdge);
        // Both images go in a single request under the both-sides type, which the summary counts
        // as one read.
        var responseText = await SendAggregationMultiScanAsync(
            ResolveAggregationBaseUrl(), ScanTypeBusinessCardBothSides, [front, back], idempotencyKey: null);
        BusinessCardExtractResult? result;
        try
        {
            result = ParseBusinessCard(responseText);
        }
        catch (InvalidOperationException ex) when (responseText is not null)
        {
            throw new BothSidesNotMergedException(
                $"表と裏を1人分として読み取れませんでした — AIの応答: {Truncate(responseText)}", ex);
        }
        // The QR task is awaited only after a successful parse. Any exception type that
        // ReadQrCodesAsync does not swallow surfaces here.
        var qrCodes = await qrTask;
        QrSnsMerger.Apply(result, qrCodes);
        return result;
    }

    /// <summary>
    /// 取り込み用の表面・裏面の解析（1人分・1読み取りカウント）。冪等キーを付けて送る。
    /// </summary>
    /// <param name="idempotencyKey">取り込みの登録キー。同一キーの同時送信・再送を1回として扱わせる。</param>
    public async Task<BusinessCardExtractResult?> AnalyzeBusinessCardBothSidesForImportAsync(string frontImagePath, string backImagePath, string idempotencyKey)
    {
        if (string.IsNullOrWhiteSpace(frontImagePath))
            throw new ArgumentException("表面の画像パスは必須です", nameof(frontImagePath));
        if (string.IsNullOrWhiteSpace(backImagePath))
            throw new ArgumentException("裏面が無い場合は AnalyzeBusinessCardForImportAsync（1枚・1カウント）を使ってください", nameof(backImagePath));
        if (string.IsNullOrWhiteSpace(idempotencyKey))
            throw new ArgumentException("冪等キー（captureId）は必須です", nameof(idempotencyKey));

        // Same flow as AnalyzeBusinessCardBothSidesAsync, except the key is forwarded. A parse
        // failure surfaces as ParseBusinessCard's InvalidOperationException, not
        // BothSidesNotMergedException.
        var qrTask = ReadQrCodesAsync(frontImagePath, backImagePath);
        var front = await LoadScanPayloadAsync(frontImagePath, CardMaxLongEdge);
        var back = await LoadScanPayloadAsync(backImagePath, CardMaxLongEdge);
        var responseText = await SendAggregationMultiScanAsync(
            ResolveAggregationBaseUrl(), ScanTypeBusinessCardBothSides, [front, back], idempotencyKey);
        var result = ParseBusinessCard(responseText);
        var qrCodes = await qrTask;
        QrSnsMerger.Apply(result, qrCodes);
        return result;
    }

    /// <summary>
    /// 名刺1枚の解析（1読み取りカウント）。
    /// AnalyzeBusinessCardForImportAsync と AnalyzeBusinessCardAsync の共通経路。
    /// idempotencyKey を指定した場合は Idempotency-Key ヘッダーとして送る。
    /// </summary>
    private async Task<BusinessCardExtractResult?> ExtractBusinessCardAsync(string imagePath, string? idempotencyKey)
    {
        // QR decoding starts on a background task before the upload, so both run at the same time.
        // The task is awaited only once the server's text has parsed.
        var qrTask = ReadQrCodesAsync(imagePath);
        var responseText = await CallClaudeApiWithImageAsync(imagePath, BusinessCardPrompt, CardMaxLongEdge, ScanTypeBusinessCard, idempotencyKey);
        var result = ParseBusinessCard(responseText);
        var qrCodes = await qrTask;
        QrSnsMerger.Apply(result, qrCodes);
        return result;
    }

    /// <summary>名刺の解析結果JSONをパースする。応答が無い・解釈できない場合は InvalidOperationException を投げる。</summary>
    private static BusinessCardExtractResult? ParseBusinessCard(string? responseText)
    {
        // A null response means the success body had no string "text" property. This is reported
        // separately from a parse failure.
        if (responseText is null)
            throw new InvalidOperationException("APIから応答がありませんでした");

        try
        {
            // DeserializeJson also handles a reply that arrives as an array by taking its first
            // element. A null result or a JsonException becomes InvalidOperationException with the
            // reply truncated to 200 characters.
            var result = DeserializeJson<BusinessCardExtractResult>(responseText);
            if (result is null)
                throw new InvalidOperationException($"JSON解析失敗 — AIの応答: {Truncate(responseText)}");
            return result;
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"JSON解析失敗: {ex.Message} — AIの応答: {Truncate(responseText)}", ex);
        }
    }

    /// <summary>自己紹介シートの解析。</summary>
    public async Task<PersonalSheetExtractResult?> AnalyzePersonalSheetAsync(string imagePath)
    {
        // Uses the card long-edge limit of 1000 px. No QR reading is done for sheets.
        var responseText = await CallClaudeApiWithImageAsync(imagePath, PersonalSheetPrompt, CardMaxLongEdge, ScanTypePersonalSheet);

        if (responseText is null)
            throw new InvalidOperationException("APIから応答がありませんでした");

        try
        {
            var result = DeserializeJson<PersonalSheetExtractResult>(responseText);
            if (result is null)
                throw new InvalidOperationException($"JSON解析失敗 — AIの応答: {Truncate(responseText)}");
            return result;
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"JSON解析失敗: {ex.Message} — AIの応答: {Truncate(responseText)}", ex);
        }
    }

    /// <summary>参加者一覧の画像解析。守成クラブ等の参加者一覧の解析専用。</summary>
    public async Task<IList<ParticipantExtractResult>?> AnalyzeParticipantListAsync(string imagePath)
    {
        // Uses the 1240 px limit. Rows of small text lose legibility at 1000 px, and the limit
        // only caps the long edge.
        var responseText = await CallClaudeApiWithImageAsync(imagePath, ParticipantListPrompt, DenseListMaxLongEdge, ScanTypeParticipantList);

        if (responseText is null)
            throw new InvalidOperationException("APIから応答がありませんでした");

        try
        {
            // A reply cut off mid-array is salvaged by DeserializeJson. The list may therefore be
            // shorter than the number of rows in the image, without any error.
            var result = DeserializeJson<List<ParticipantExtractResult>>(responseText);
            if (result is null)
                throw new InvalidOperationException($"JSON解析失敗 — AIの応答: {Truncate(responseText)}");
            return result;
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"JSON解析失敗: {ex.Message} — AIの応答: {Truncate(responseText)}", ex);
        }
    }

    /// <summary>複数枚名刺の解析。</summary>
    public async Task<IList<BusinessCardExtractResult>?> AnalyzeMultipleBusinessCardsAsync(string imagePath)
    {
        // The whole photo is searched for QR codes once. QrSnsMerger.ApplyToCards then distributes
        // the results across the parsed cards.
        var qrTask = ReadQrCodesAsync(imagePath);
        var responseText = await CallClaudeApiWithImageAsync(imagePath, MultipleBusinessCardsPrompt, CardMaxLongEdge, ScanTypeBusinessCardsMulti);

        if (responseText is null)
            throw new InvalidOperationException("APIから応答がありませんでした");

        try
        {
            var result = DeserializeJson<List<BusinessCardExtractResult>>(responseText);
            if (result is null)
                throw new InvalidOperationException($"JSON解析失敗 — AIの応答: {Truncate(responseText)}");
            // The QR task is awaited inside the try, so only JsonException from parsing is
            // translated. Other failures propagate unchanged.
            var qrCodes = await qrTask;
            QrSnsMerger.ApplyToCards(result, qrCodes);
            return result;
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"JSON解析失敗: {ex.Message} — AIの応答: {Truncate(responseText)}", ex);
        }
    }

    /// <summary>
    /// CSV参加者一覧の解析。CSV本文と列マッピングをサーバーに送り、1行=1人分の構造化データへ正規化する。
    /// </summary>
    /// <param name="csvPath">CSVファイルのパス。</param>
    /// <param name="columnMapping">業務項目キー → CSVの列見出し。</param>
    public async Task<IList<ParticipantExtractResult>?> AnalyzeParticipantListCsvAsync(
        string csvPath,
        Dictionary<string, string> columnMapping)
    {
        // The whole CSV is read as text and sent unparsed. The server applies the column mapping
        // and returns one participant per row.
        var csv = await File.ReadAllTextAsync(csvPath);
        var responseText = await SendAggregationTextScanAsync(ScanTypeParticipantCsv, csv, columnMapping);

        if (responseText is null)
            throw new InvalidOperationException("APIから応答がありませんでした");

        // No try/catch here, so a JsonException from DeserializeJson reaches the caller as is.
        // Only a null result is wrapped in InvalidOperationException.
        var result = DeserializeJson<List<ParticipantExtractResult>>(responseText);
        if (result is null)
            throw new InvalidOperationException($"JSON解析失敗 — AIの応答: {Truncate(responseText)}");
        return result;
    }

    /// <summary>
    /// 読み仮名一括生成（姓・名などから読み仮名を推定）。
    /// 1回の件数は <see cref="KanaGenerateMaxNames"/> 件まで。分割は呼び出し側で行う。
    /// </summary>
    /// <param name="items">ID・姓・名・会社名・メールアドレスの組。</param>
    /// <returns>生成結果の一覧。</returns>
    public async Task<List<KanaGenerateResult>> GenerateKanaBatchAsync(
        IReadOnlyList<KanaGenerateRequestItem> items)
    {
        // An empty list returns at once without a request. More than 50 items, for example 51,
        // throws before anything is sent.
        if (items.Count == 0)
            return [];
        if (items.Count > KanaGenerateMaxNames)
            throw new ArgumentException(
                $"1回の読み仮名生成は最大{KanaGenerateMaxNames}件です（指定: {items.Count}件）",
                nameof(items));

        // Only id, lastName, firstName, company and email are sent per item, in input order. The
        // ids are what let results be matched back to rows.
        var payload = new
        {
            type = ScanTypeKanaGenerate,
            names = items
                .Select(i => new { id = i.Id, lastName = i.LastName, firstName = i.FirstName, company = i.Company, email = i.Email })
                .ToList()
        };

        // This call sends no idempotency key, so identical batches are distinct requests.
        var responseText = await PostAggregationAsync(ResolveAggregationBaseUrl() + "/v1/scan-text", payload);

        if (responseText is null)
            throw new InvalidOperationException("APIから応答がありませんでした");

        try
        {
            var result = DeserializeJson<List<KanaGenerateResult>>(responseText);
            if (result is null)
                throw new InvalidOperationException($"JSON解析失敗 — AIの応答: {Truncate(responseText)}");
            return result;
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"JSON解析失敗: {ex.Message} — AIの応答: {Truncate(responseText)}", ex);
        }
    }

    /// <summary>
    /// Example: a 250-character reply becomes its first 200 characters followed by "…". Text of 200
    /// characters or fewer is returned unchanged.
    /// </summary>
    private static string Truncate(string text, int max = 200) =>
        text.Length > max ? text[..max] + "…" : text;

    /// <summary>
    /// スキャン対象画像からQRコードを読み取る。
    /// デコードは <see cref="IQrCodeReader"/> で行い、ファイルごとの読み取り失敗は
    /// そのファイルを飛ばして残りを続ける（スキャン全体は落とさない）。結果は入力順に並ぶ。
    /// </summary>
    private Task<IReadOnlyList<QrCodeResult>> ReadQrCodesAsync(params string[] imagePaths) =>
        Task.Run<IReadOnlyList<QrCodeResult>>(() =>
        {
            // Paths are read in argument order and each file's codes are appended in turn. Results
            // from the front image therefore precede those from the back.
            var results = new List<QrCodeResult>();
            foreach (var path in imagePaths)
            {
                // A blank path is skipped rather than passed to the reader.
                if (string.IsNullOrWhiteSpace(path)) continue;
                try
                {
                    results.AddRange(_qrCodeReader.Read(path));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or ArgumentException or NotSupportedException or InvalidOperationException)
                {
                    // QR読み取りはベストエフォートの補助機能 — 名刺解析を止めない。
                }
            }
            return results;
        });

    /// <summary>
    /// Resolves the URL, loads and shrinks the image, then posts it as a single-image scan with the
    /// optional key. The prompt argument is accepted but not forwarded by this helper.
    /// </summary>
    private async Task<string?> CallClaudeApiWithImageAsync(
        string imagePath, string prompt, int maxLongEdge, string scanType, string? idempotencyKey = null)
    {
        var baseUrl = ResolveAggregationBaseUrl();
        var payload = await LoadScanPayloadAsync(imagePath, maxLongEdge);
        return await SendAggregationScanAsync(baseUrl, scanType, payload, idempotencyKey);
    }

    /// <summary>
    /// 送信する画像の本体を読み込む。
    /// PDF はそのまま送る。画像は <see cref="IScanImageOptimizer"/> で長辺 <paramref name="maxLongEdge"/>px
    /// 以下へ縮小し、縮小できない場合は原本をそのまま送る。
    /// </summary>
    private async Task<ScanPayload> LoadScanPayloadAsync(string imagePath, int maxLongEdge)
    {
        // The extension check is case-insensitive, so ".PDF" is sent as a PDF too. PDFs bypass the
        // optimizer and are never resized.
        if (Path.GetExtension(imagePath).ToLowerInvariant() == ".pdf")
        {
            var pdfBytes = await File.ReadAllBytesAsync(imagePath);
            return new ScanPayload(pdfBytes, "application/pdf");
        }

        // A null result from the optimizer means it could not shrink the image. The original bytes
        // are then sent at full size.
        var optimized = _imageOptimizer.Optimize(imagePath, maxLongEdge);
        if (optimized is not null)
            return new ScanPayload(optimized.Bytes, optimized.MediaType);

        // The media type of the original file comes from its extension. An unknown extension such
        // as ".bmp" is labelled image/jpeg.
        var bytes = await File.ReadAllBytesAsync(imagePath);
        return new ScanPayload(bytes, GetMediaType(imagePath));
    }

    /// <summary>
    /// 解析用の送信先ベースURL を返す（AI-CRM-Aggregation）。
    /// ISecureSettingsService の設定を優先し、未設定なら既定値を使う。
    /// </summary>
    private string ResolveAggregationBaseUrl()
    {
        // The setting is read on every call, so a changed base URL takes effect on the next
        // request without rebuilding the service.
        var configured = _secureSettings.Get(AggregationBaseUrlSetting);
        var baseUrl = string.IsNullOrWhiteSpace(configured) ? DefaultAggregationBaseUrl : configured.Trim();
        // Trailing slashes are removed so that appending "/v1/scan" yields exactly one slash
        // between host and path.
        return baseUrl.TrimEnd('/');
    }

    /// <summary>
    /// Aggregation の認証ヘッダーを付与する。有効なライセンスキーがあれば
    /// Authorization Bearer {licenseKey}、無ければ X-Device-Id を付ける。
    /// </summary>
    private void ApplyAggregationAuth(HttpRequestMessage request)
    {
        // A non-blank active licence key wins and no device id is sent. The two headers are
        // mutually exclusive.
        var licenseKey = _licenseService.GetActiveLicenseKey();
        if (!string.IsNullOrWhiteSpace(licenseKey))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", licenseKey);
            return;
        }

        request.Headers.Add("X-Device-Id", _machine.GetFingerprint());
    }

    private Task<string?> SendAggregationScanAsync(
        string baseUrl, string scanType, ScanPayload payload, string? idempotencyKey = null)
    {
        // Bytes are Base64-encoded into a JSON string, which enlarges the body by about a third.
        // This is one reason images are shrunk first.
        var payloadObj = new { type = scanType, image = Convert.ToBase64String(payload.Bytes), media_type = payload.MediaType };
        return PostAggregationAsync(baseUrl + "/v1/scan", payloadObj, idempotencyKey);
    }

    /// <summary>複数画像の同時送信（サーバーの POST /v1/scan）。</summary>
    private Task<string?> SendAggregationMultiScanAsync(
        string baseUrl, string scanType, IReadOnlyList<ScanPayload> payloads, string? idempotencyKey = null)
    {
        // The multi-image form sends an "images" array of image/media_type pairs instead of the
        // single "image" field, to the same /v1/scan path.
        var payloadObj = new
        {
            type = scanType,
            images = payloads
                .Select(p => new { image = Convert.ToBase64String(p.Bytes), media_type = p.MediaType })
                .ToList()
        };
        return PostAggregationAsync(baseUrl + "/v1/scan", payloadObj, idempotencyKey);
    }

    /// <summary>CSVの送信（サーバーの POST /v1/scan-text）。</summary>
    private Task<string?> SendAggregationTextScanAsync(
        string scanType, string csv, Dictionary<string, string> mapping)
    {
        // The anonymous type's member names become the JSON keys "type", "csv" and "mapping"
        // exactly as written.
        var payloadObj = new { type = scanType, csv, mapping };
        return PostAggregationAsync(ResolveAggregationBaseUrl() + "/v1/scan-text", payloadObj);
    }

    /// <summary>
    /// Aggregation の解析エンドポイントへ認証付きで POST し、結果テキストを返す。
    /// 読取り状況が応答に含まれていれば <see cref="IScanQuotaState"/> へ反映する。
    /// 402 は上限到達、401/403 は認証失敗、409 は同一キーの処理中として例外にする。
    /// </summary>
    /// <param name="idempotencyKey">指定時は Idempotency-Key ヘッダーとして送る。</param>
    private async Task<string?> PostAggregationAsync(string url, object payloadObj, string? idempotencyKey = null)
    {
        // The licence gate runs before any request is built. A status that needs re-authentication
        // throws with no network traffic, choosing the message by whether the licence was revoked.
        var status = _licenseService.GetStatus();
        if (status.RequiresReauth)
            throw new InvalidOperationException(status.IsRevoked
                ? "ライセンスが失効しています。管理者にお問い合わせのうえ、再認証してください。"
                : "ライセンスのオンライン確認が必要です。インターネットに接続して再度お試しください。");

        HttpResponseMessage response;
        try
        {
            // The request is disposed when the try block ends. Only the response, returned by
            // SendAsync, outlives it.
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            ApplyAggregationAuth(request);
            // An empty key is treated like null and no header is added. TryAddWithoutValidation
            // sends the key without header-format checking.
            if (!string.IsNullOrEmpty(idempotencyKey))
                request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
            request.Content = new StringContent(JsonSerializer.Serialize(payloadObj), Encoding.UTF8, "application/json");
            response = await _httpClient.SendAsync(request);
        }
        catch (HttpRequestException)
        {
            throw new InvalidOperationException("サーバーに接続できません。ネットワーク接続を確認してください。");
        }
        catch (TaskCanceledException)
        {
            throw new InvalidOperationException("サーバーへの接続がタイムアウトしました。しばらくしてから再試行してください。");
        }

        using (response)
        {
            var statusCode = (int)response.StatusCode;

            if (response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync();
                // For a 2xx status the body must be JSON. The text field is returned and quota
                // figures are recorded as a side effect.
                return ParseAggregationSuccess(body);
            }

            // On 402 the quota state is forced to zero remaining before throwing. The exception
            // carries the server's limit, or null when it cannot be read.
            if (statusCode == 402)
            {
                var body = await response.Content.ReadAsStringAsync();
                var limit = ReflectLimitReached(body);
                throw new ScanLimitReachedException(
                    "今月の読み取り上限に達しました。プランのアップグレードをご検討ください。", limit);
            }

            if (statusCode is 401 or 403)
            {
                // For 401 or 403 the server's message is preferred, then its error code string,
                // then a fixed licence message.
                var message = await ExtractErrorMessageAsync(response);
                throw new InvalidOperationException(
                    message ?? "認証に失敗しました。ライセンスをご確認ください。");
            }

            // A 409 means a request with the same key is still in progress. The Retry-After delay
            // is passed to the exception so the caller can wait before resending.
            if (statusCode == 409)
            {
                // 同一キーのリクエストがサーバー側で処理中。
                var retryAfter = ReadRetryAfter(response);
                throw new ScanInProgressException(
                    "同じ名刺のスキャンが処理中です。しばらくしてから再試行してください。", retryAfter);
            }

            // Every other failure status, 500 for instance, goes through DescribeServerError using
            // the body's message and error fields.
            var (errorMessage, errorCode) = await ReadErrorAsync(response);
            throw new InvalidOperationException(DescribeServerError(errorMessage, errorCode, statusCode));
        }
    }

    /// <summary>
    /// スキャン系の成功レスポンスを解釈する。
    /// scan（読取り状況）があれば state へ反映し、text を返す。
    /// </summary>
    private string? ParseAggregationSuccess(string body)
    {
        // The success body is parsed with JsonDocument. Quota fields are optional and only applied
        // when "scan" is an object.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;

        if (root.TryGetProperty("scan", out var scanEl) && scanEl.ValueKind == JsonValueKind.Object)
        {
            var remaining = ReadNullableInt(scanEl, "remaining");
            var limit = ReadNullableInt(scanEl, "limit");
            var count = ReadNullableInt(scanEl, "count");
            // Any of the three values may be null when the property is missing or not a JSON
            // number. Update receives them as they are.
            _scanQuotaState.Update(remaining, limit, count);
        }

        // A missing or non-string "text" yields null. The callers report that as "no response".
        return root.TryGetProperty("text", out var textEl) && textEl.ValueKind == JsonValueKind.String
            ? textEl.GetString()
            : null;
    }

    /// <summary>402上限時にレスポンスの scan（limit/count）を state へ反映し、上限値を返す。</summary>
    private int? ReflectLimitReached(string body)
    {
        int? limit = null;
        int? count = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("scan", out var scanEl) && scanEl.ValueKind == JsonValueKind.Object)
            {
                limit = ReadNullableInt(scanEl, "limit");
                count = ReadNullableInt(scanEl, "count");
            }
        }
        catch (JsonException)
        {
            // 本文が解釈できなくても、残り0として反映する。
        }

        // Remaining is always written as 0 here, even when the body was not valid JSON. In that
        // case limit and count are null.
        _scanQuotaState.Update(remaining: 0, limit: limit, count: count);
        return limit;
    }

    /// <summary>
    /// Only a JSON number counts. A quoted value such as "5" returns null rather than 5.
    /// </summary>
    private static int? ReadNullableInt(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.Number ? el.GetInt32() : null;

    /// <summary>
    /// サーバーエラーをユーザー向けの日本語メッセージへ変換する。
    /// サーバーのメッセージがあればそれを優先し、無ければエラーコード別の文面を使う。
    /// </summary>
    internal static string DescribeServerError(string? serverMessage, string? errorCode, int statusCode)
    {
        // A non-blank server message is returned verbatim and takes priority over any error code.
        if (!string.IsNullOrWhiteSpace(serverMessage))
            return serverMessage;

        // Known codes map to fixed wording, with both image-count codes sharing one message.
        // Unknown codes and a null code fall to the default arm.
        var mapped = errorCode switch
        {
            "upstream_error" =>
                "AIの読み取りサービスで問題が起きたため、読み取れませんでした。しばらく待ってからもう一度お試しください。何度も続く場合は、お手数ですがお問い合わせください。",
            "invalid_upstream_response" =>
                "AIからの応答をうまく受け取れませんでした。もう一度お試しください。",
            "rate_limited" =>
                "読み取りが混み合っています。1〜2分待ってからもう一度お試しください。",
            "overloaded" =>
                "AIの読み取りサービスが混み合っています。しばらく待ってからもう一度お試しください。",
            "image_too_large" =>
                "画像が大きすぎるため読み取れませんでした。解像度を下げてスキャンし直してください。",
            "invalid_media_type" =>
                "対応していない画像の形式です。PDF・JPEG・PNG でお試しください。",
            "image_required" or "too_many_images" =>
                "読み取る画像を送れませんでした。ファイルを選び直してお試しください。",
            _ => null
        };

        // Example: code "rate_limited" with no message returns the busy-service text followed by
        // "（エラーコード: rate_limited）".
        if (mapped is not null)
            return errorCode is null
                ? mapped
                : $"{mapped}（エラーコード: {errorCode}）";

        // Example: code "x" with status 500 gives "サーバーでエラーが発生しました（500: x）。". With no code it
        // gives "（500）" only.
        return !string.IsNullOrEmpty(errorCode)
            ? $"サーバーでエラーが発生しました（{statusCode}: {errorCode}）。"
            : $"サーバーでエラーが発生しました（{statusCode}）。";
    }

    /// <summary>エラー応答の message（メッセージ）と error（エラーコード）を読む。</summary>
    private static async Task<(string? message, string? errorCode)> ReadErrorAsync(HttpResponseMessage response)
    {
        try
        {
            // A body that is not JSON yields (null, null), which sends DescribeServerError to its
            // code-based or status-only wording.
            var body = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var serverMessage = root.TryGetProperty("message", out var msgEl) && msgEl.ValueKind == JsonValueKind.String
                ? msgEl.GetString()
                : null;
            var code = root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String
                ? errEl.GetString()
                : null;
            return (serverMessage, code);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Aggregation のエラー応答（{ statusCode, error, message }）から日本語メッセージを抜き出す。
    /// </summary>
    private static async Task<string?> ExtractErrorMessageAsync(HttpResponseMessage response)
    {
        try
        {
            // The message is preferred over the error code. A non-JSON body, or one with neither
            // string field, returns null.
            var body = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
                return msg.GetString();
            if (doc.RootElement.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.String)
                return err.GetString();
        }
        catch (JsonException)
        {
        }
        return null;
    }

    /// <summary>HTTP応答の Retry-After を読み取る（秒数・HTTP日時の双方）。</summary>
    private static TimeSpan? ReadRetryAfter(HttpResponseMessage response)
    {
        var ra = response.Headers.RetryAfter;
        if (ra is null) return null;
        // The delta form (seconds) is returned as is. The date form is converted to time from now
        // and clamped at zero, so a date 10 s in the past gives TimeSpan.Zero.
        if (ra.Delta is { } delta) return delta;
        if (ra.Date is { } date) return date - DateTimeOffset.UtcNow is { } d && d > TimeSpan.Zero ? d : TimeSpan.Zero;
        return null;
    }

    private static string GetMediaType(string imagePath)
    {
        var ext = Path.GetExtension(imagePath).ToLowerInvariant();
        return ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "image/jpeg"
        };
    }

    /// <summary>
    /// Text before the first bracket and after the last is discarded. This lets prose or fences
    /// around the JSON pass through.
    /// </summary>
    private static T? DeserializeJson<T>(string text)
    {
        // Strip markdown code blocks if present
        var trimmed = text.Trim();
        // Only a reply that starts with a fence is unwrapped. The opening line, which may name a
        // language, is dropped up to its first newline, and the text is cut at the last closing
        // fence.
        if (trimmed.StartsWith("```"))
        {
            var firstNewline = trimmed.IndexOf('\n');
            if (firstNewline >= 0)
                trimmed = trimmed[(firstNewline + 1)..].TrimStart();
            var lastBacktick = trimmed.LastIndexOf("```");
            if (lastBacktick >= 0)
                trimmed = trimmed[..lastBacktick].TrimEnd();
            text = trimmed;
        }

        // Extract JSON array or object. Arrays (participant lists / multi-card) may be
        // cut off mid-way by the API on dense images, so a truncated response must be
        // salvaged element-by-element instead of failing the whole batch.
        var arrayStart = text.IndexOf('[');
        var objStart = text.IndexOf('{');
        // List<T> counts as an array target because it is generic and enumerable. A plain result
        // class does not.
        var targetsArray = typeof(T).IsArray || (typeof(T).IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(typeof(T)));
        if (arrayStart >= 0 && (objStart < 0 || arrayStart < objStart))
        {
            var arrayEnd = text.LastIndexOf(']');
            if (arrayEnd >= 0)
            {
                var slice = text[arrayStart..(arrayEnd + 1)];
                if (targetsArray)
                {
                    text = slice;
                }
                else
                {
                    // 単一オブジェクトを期待しているのに配列で返ってきた場合は、先頭要素を取り出す。
                    using var arrayDoc = JsonDocument.Parse(slice);
                    // When one object was expected but an array arrived, its first element's raw
                    // text is used. An empty array stays as "[]", which then fails to deserialize
                    // as an object.
                    text = arrayDoc.RootElement.GetArrayLength() > 0
                        ? arrayDoc.RootElement[0].GetRawText()
                        : slice;
                }
            }
        }
        else if (objStart >= 0)
        {
            var objEnd = text.LastIndexOf('}');
            if (objEnd >= 0)
                text = text[objStart..(objEnd + 1)];
        }

        // Case-insensitive names let the server's camelCase keys bind to the result types'
        // properties. Trailing commas and comments are tolerated.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        };

        try
        {
            return JsonSerializer.Deserialize<T>(text, options);
        }
        catch (JsonException) when (targetsArray && text.Length > 0 && text[0] == '[')
        {
            var salvaged = SalvageTruncatedJsonArray(text);
            if (salvaged is null)
                throw;
            return JsonSerializer.Deserialize<T>(salvaged, options);
        }
    }

    /// <summary>
    /// 途中で切れたJSON配列テキストから、閉じている最後の最上位オブジェクト要素までを
    /// 取り出して配列を閉じ直す。情報量の多い画像（参加者一覧など）で応答が
    /// 配列の途中で打ち切られた場合に、読めた要素を救済するために使う。
    /// </summary>
    private static string? SalvageTruncatedJsonArray(string arrayText)
    {
        // The scan tracks bracket depth and skips characters inside strings, so braces or brackets
        // within names or addresses do not change the depth.
        var depth = 0;
        var inString = false;
        var escaped = false;
        var lastElementEnd = -1;

        for (var i = 0; i < arrayText.Length; i++)
        {
            var c = arrayText[i];

            if (inString)
            {
                // A backslash marks the next character as escaped. An escaped quote therefore does
                // not end the string.
                if (escaped)
                    escaped = false;
                else if (c == '\\')
                    escaped = true;
                else if (c == '"')
                    inString = false;
                continue;
            }

            switch (c)
            {
                case '"':
                    inString = true;
                    break;
                case '[' or '{':
                    depth++;
                    break;
                case ']':
                    depth--;
                    break;
                case '}':
                    depth--;
                    // depth 1 は外側の配列自身。トップレベルのオブジェクトが閉じるたびに、
                    // 閉じ括弧の直後の位置を記録する。
                    if (depth == 1)
                        lastElementEnd = i + 1;
                    break;
            }
        }

        // Null means not even one element closed. The caller then rethrows the original
        // JsonException.
        if (lastElementEnd < 0)
            return null;

        // Example: '[{"a":1},{"b":2},{"c":' is cut after the second element, giving
        // '[{"a":1},{"b":2}]'.
        return arrayText[..lastElementEnd] + "]";
    }

    /// <summary>
    /// スキャン送信用の画像ペイロード。
    /// </summary>
    private sealed record ScanPayload(byte[] Bytes, string MediaType);
}
