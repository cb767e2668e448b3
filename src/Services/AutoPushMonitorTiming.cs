using System.IO;

namespace ZenbeVo.Desktop.Services;

// AutoPushMonitor の時間バジェットと依存を TDD 用に差し替え可能にする値（BDD-15）。
// 既定値（Default）が本番挙動、検証パスだけが with で差し替える（確認可能な注入口 B-2-75）。
internal sealed record AutoPushMonitorTiming
{
    // コンストラクタは宣言順の位置引数。
    public AutoPushMonitorTiming(TimeSpan Debounce, TimeSpan Poll, TimeSpan Scan, int MaxRetries = 10)
    {
        this.Debounce = Debounce;
        this.Poll = Poll;
        this.Scan = Scan;
        this.MaxRetries = MaxRetries;
        // The jitter comes from Random.Shared and is drawn anew on every call, so two delays for
        // the same attempt can differ; tests that need fixed waits replace this delegate with an
        // init.
        ServerRetryDelay = attempt => AutoPushServerRetryPolicy.GetDelay(attempt, Random.Shared.NextDouble());
        // Directory.GetFiles lists only the top folder, not subfolders, and returns full paths.
        ListFolderFiles = path => Directory.GetFiles(path);
    }

    // 静定待ちのデバウンス窓。
    // B-F 暫定値。本番全店展開の安定化対策として検証後に既定値を見直す（#9）。
    public TimeSpan Debounce { get; init; }

    // 書換え検出用のポーリング周期。
    public TimeSpan Poll { get; init; }

    // 失敗（例外等）だったファイルの再試行ウィンドウ（#3 復旧契約）。
    // Debounce・Poll と別建てにし、結果にかかわらず常に Scan 周期でポーリングする。
    public TimeSpan Scan { get; init; }

    // 送信失敗時の再送上限回数（総試行 = 1 + MaxRetries = 11）。
    public int MaxRetries { get; init; }

    // GAS のクォータ外リトライ窓（6 分）を超えて復旧させる、再送に使う指数バックオフ。
    internal Func<int, TimeSpan> ServerRetryDelay { get; init; }

    // ポーリングの列挙を差し替える（I/O 失敗フォールト用）。
    internal Func<string, string[]> ListFolderFiles { get; init; }

    /// <summary>
    /// The explicit Deconstruct yields only the four constructor values, so positional patterns
    /// never see the two delegates.
    /// </summary>
    public void Deconstruct(out TimeSpan Debounce, out TimeSpan Poll, out TimeSpan Scan, out int MaxRetries)
    {
        Debounce = this.Debounce;
        Poll = this.Poll;
        Scan = this.Scan;
        MaxRetries = this.MaxRetries;
    }

    // 本番バジェット。BDD-15 の差し替えはコンストラクタ引数シームの相対上書きで行う（B-2-75）。
    internal static AutoPushMonitorTiming Default { get; } =
        new AutoPushMonitorTiming(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(10));
}
