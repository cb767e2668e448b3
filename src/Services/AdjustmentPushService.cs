/*
 * Copies one estimate's files from its configured export folder into one or more trader folders,
 * and rewrites some of them on the way. Records in the ENV file get repair-order and estimate ids,
 * optional push stamps and system fixes. LIN records are updated from the edited line items. AD1
 * fields can be blanked for privacy. For each target, the files are first staged in a hidden
 * transaction folder, and only then moved into place with the old files kept as backups. Any
 * exception rolls back every target and returns a failure result. The shared semaphore runs one
 * push at a time, and a source fingerprint is checked before staging and again before install.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZenbeVo.Desktop.Services
{
    public sealed class AdjustmentPushService : IAdjustmentPushService
    {
        private readonly IGlobalState _globalState;
        private readonly ILogger<AdjustmentPushService> _logger;
        private readonly PushActivity? _activity;
        private readonly TimeProvider _timeProvider;
        /// <summary>
        /// Allows one push at a time per service instance, so two pushes never interleave their
        /// staging and install moves in the same trader folder.
        /// </summary>
        private readonly SemaphoreSlim _pushGate = new(1, 1);

        public AdjustmentPushService(
            IGlobalState globalState,
            ILogger<AdjustmentPushService>? logger = null,
            PushActivity? activity = null,
            TimeProvider? timeProvider = null)
        {
            _globalState = globalState;
            _logger = logger ?? NullLogger<AdjustmentPushService>.Instance;
            _activity = activity;
            _timeProvider = timeProvider ?? TimeProvider.System;
        }

        public async Task<AdjustmentPushResult> PushAsync(
            Estimation estimation,
            IReadOnlyCollection<LineItemModel> items,
            string roId,
            string estimateId,
            IReadOnlyCollection<string>? traderTargets = null,
            CancellationToken cancellationToken = default,
            string? expectedSourcePath = null,
            string? expectedSourceFingerprint = null)
        {
            // The wait sits outside the try: if cancellation ends the wait, the gate was never
            // taken and must not be released.
            await _pushGate.WaitAsync(cancellationToken);
            try
            {
                // Push does blocking file I/O, so it runs on the thread pool. Cancellation raised
                // inside Push is caught there and becomes a failure result after rollback. Only a
                // token that is already cancelled before the task starts reaches the caller as an
                // exception.
                return await Task.Run(() => Push(estimation, items, roId, estimateId, traderTargets, cancellationToken, expectedSourcePath, expectedSourceFingerprint), cancellationToken);
            }
            finally
            {
                _pushGate.Release();
            }
        }

        private AdjustmentPushResult Push(
            Estimation estimation,
            IReadOnlyCollection<LineItemModel> items,
            string roId,
            string estimateId,
            IReadOnlyCollection<string>? traderTargets,
            CancellationToken cancellationToken,
            string? expectedSourcePath,
            string? expectedSourceFingerprint)
        {
            // The source is matched by exact, case-sensitive name, and the first match wins.
            var source = _globalState.GetEstimateSources()
                .FirstOrDefault(candidate => string.Equals(candidate.Name, estimation.Source, StringComparison.Ordinal));
            var exportPath = EmsPathAccess.Clean(source?.ExportPath);
            // A missing source, a blank path and a path that does not exist all return the same
            // message.
            if (source == null || string.IsNullOrWhiteSpace(exportPath) || !Directory.Exists(exportPath))
            {
                return Failure(Loc.Get("ms_cannot_empty", "Estimate path is not defined"));
            }

            exportPath = EmsPathAccess.NormalizeDirectory(exportPath)!;
            var normalizedExpectedSourcePath = expectedSourcePath == null ? null : EmsPathAccess.NormalizeDirectory(expectedSourcePath);
            // If the caller captured a source path, it must still equal the configured export
            // path, ignoring case. Otherwise the settings changed while the estimate was being
            // processed.
            if (normalizedExpectedSourcePath != null && !string.Equals(exportPath, normalizedExpectedSourcePath, StringComparison.OrdinalIgnoreCase))
            {
                return Failure("The source path changed while the estimate was processing; retry from the configured source.");
            }
            // After the check the two paths differ at most in case, so the caller's form is kept.
            exportPath = normalizedExpectedSourcePath ?? exportPath;

            var targetPaths = ResolveTargets(traderTargets);
            // Every target must exist before anything is written, so one missing trader folder
            // aborts the push for all targets.
            if (targetPaths.Length == 0 || targetPaths.Any(path => !Directory.Exists(path)))
            {
                return Failure(Loc.Get("ms_target_empty", "Trader path is not defined"));
            }

            // For example, an estimation file name of "EST1.ENV" gives the prefix "EST1".
            var prefix = Path.GetFileNameWithoutExtension(estimation.FileName);
            var directory = new DirectoryInfo(exportPath);
            // Every top-level file of the estimate is sent, so "EST1" picks up "EST1A.AD1" but not
            // another estimate's "EST1A.ENV" or "EST10.LIN". Names of four characters or fewer
            // are skipped.
            var files = directory.GetFiles("*", SearchOption.TopDirectoryOnly)
                .Where(file => file.Name.Length > 4 && EmsEstimateCleanup.IsEstimateFile(file.Name, prefix))
                .ToArray();
            if (files.Length == 0)
            {
                return Failure(Loc.Get("ms_push_failed", "Failed to commit files"));
            }

            // Line items are keyed by line number, and when two items share a number the first one
            // wins.
            var itemsByLine = items.GroupBy(item => item.LineNum).ToDictionary(group => group.Key, group => group.First());
            // Only the LIN file whose base name equals the prefix exactly is rewritten. Any other
            // .LIN file in the set is copied unchanged.
            var linFile = files.Where(file => file.Extension.Equals(".LIN", StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault(file => Path.GetFileNameWithoutExtension(file.Name).Equals(prefix, StringComparison.OrdinalIgnoreCase));
            var linFileName = prefix + ".LIN";
            // An empty main LIN file is refused even when there are no items to write.
            if (linFile != null && linFile.Length == 0)
            {
                _logger.LogError(
                    "Cannot push estimate {EstimateFile}: Estimate line file {LinFileName} is empty. Line items count: {ItemCount}",
                    estimation.FileName,
                    linFileName,
                    itemsByLine.Count);
                return Failure($"Estimate line file {linFileName} is empty");
            }

            // A missing LIN file is an error only when there are line items to apply to it.
            if (itemsByLine.Count > 0 && linFile == null)
            {
                _logger.LogError(
                    "Cannot push estimate {EstimateFile}: Estimate line file {LinFileName} is missing. Line items count: {ItemCount}",
                    estimation.FileName,
                    linFileName,
                    itemsByLine.Count);
                return Failure($"Estimate line file {linFileName} is missing");
            }

            var transactions = new List<TargetTransaction>();
            (string SourcePath, int BytesRead, string Target)? currentGeneratedFile = null;
            try
            {
                // First fingerprint check, made before any folder is created in a target.
                VerifyUnchanged();
                // The stamp is taken once, so every target receives the same date and time. The
                // flag counts only as a boolean true or a JSON true; any other value leaves the
                // stamp out.
                var pushStamp = _globalState.ConfigMap.TryGetValue("updatePushTime", out var value) &&
                                value is true or JsonElement { ValueKind: JsonValueKind.True }
                    ? _timeProvider.GetLocalNow().DateTime
                    : (DateTime?)null;
                foreach (var targetPath in targetPaths)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The transaction folder gets a unique name inside the target itself, so the
                    // later moves from staged and to backup stay within that target folder.
                    var transactionDirectory = Path.Combine(targetPath, $".zenbevo-{Guid.NewGuid():N}");
                    var stagedDirectory = Path.Combine(transactionDirectory, "staged");
                    var backupDirectory = Path.Combine(transactionDirectory, "backup");
                    Directory.CreateDirectory(stagedDirectory);
                    Directory.CreateDirectory(backupDirectory);
                    var transaction = new TargetTransaction(targetPath, transactionDirectory, stagedDirectory, backupDirectory);
                    // The transaction is registered before any staging, so the finally block
                    // removes its folder even when staging fails.
                    transactions.Add(transaction);
                    // This set is new for each target because UpdateLin works on a fresh copy of
                    // the LIN bytes for every target.
                    var processedLineNumbers = new HashSet<int>();
                    foreach (var file in files)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // The source is read again for each target. The updates below modify these
                        // bytes in place, so each target gets its own generated copy.
                        var content = File.ReadAllBytes(file.FullName);
                        var operation = PushFileOperation.Copied;
                        // A reference comparison is enough here, because linFile was taken from
                        // this same array.
                        if (content.Length != 0 && itemsByLine.Count > 0 && file == linFile)
                        {
                            currentGeneratedFile = (file.FullName, content.Length, targetPath);
                            // A blank removal type falls back to "PAE".
                            UpdateLin(content, itemsByLine, processedLineNumbers, string.IsNullOrWhiteSpace(_globalState.MarkRemovedType) ? "PAE" : _globalState.MarkRemovedType);
                            operation = PushFileOperation.Generated;
                        }
                        else if (content.Length != 0 && file.Extension.Equals(".ENV", StringComparison.OrdinalIgnoreCase))
                        {
                            currentGeneratedFile = (file.FullName, content.Length, targetPath);
                            UpdateEnv(content, roId, estimateId, estimation.FileName, pushStamp);
                            operation = PushFileOperation.Generated;
                        }
                        else if (content.Length != 0 &&
                            file.Extension.Equals(".AD1", StringComparison.OrdinalIgnoreCase) &&
                            _globalState.IfRemovePrivacy &&
                            _globalState.MuteInsurance)
                        {
                            // A clone is stripped, so a partly cleared buffer is never used when
                            // stripping fails; the original bytes are then copied as they are.
                            var anonymized = (byte[])content.Clone();
                            if (TryStripAd1Privacy(anonymized, _globalState.Ad1RemoveFields))
                            {
                                content = anonymized;
                                operation = PushFileOperation.Generated;
                            }
                        }
                        // Cleared once generation ends, so errors from the write or install below
                        // are not blamed on a DBF file.
                        currentGeneratedFile = null;

                        var stagedPath = Path.Combine(stagedDirectory, file.Name);
                        // The staged copy keeps the source file name, which is also the name it
                        // will have in the target and in the backup folder.
                        File.WriteAllBytes(stagedPath, content);
                        transaction.PendingFiles.Add(new PendingPushFile(file.FullName, stagedPath, Path.Combine(targetPath, file.Name), operation));
                    }
                }

                // Second fingerprint check, after all targets are staged and before any existing
                // target file is touched.
                VerifyUnchanged();

                foreach (var transaction in transactions)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    foreach (var pendingFile in transaction.PendingFiles)
                    {
                        var fileName = Path.GetFileName(pendingFile.StagedPath);
                        var destinationPath = pendingFile.DestinationPath;
                        if (File.Exists(destinationPath))
                        {
                            // A file of the same name already in the target moves into the backup
                            // folder under its own name. RollBack looks it up there under that
                            // name.
                            File.Move(destinationPath, Path.Combine(transaction.BackupDirectory, fileName));
                        }

                        // Recorded once the destination is free or backed up, so rollback restores
                        // the backup even when the install below fails, and never deletes a file
                        // this push did not install.
                        transaction.InstalledFiles.Add(destinationPath);
                        File.Move(pendingFile.StagedPath, destinationPath);
                        // The installed file gets the push time as its last-write time, not the
                        // time of the source.
                        File.SetLastWriteTime(destinationPath, DateTime.Now);
                    }
                }

                // Files are logged only after every target is installed, so a failed push logs no
                // file as copied or generated.
                foreach (var pendingFile in transactions.SelectMany(transaction => transaction.PendingFiles))
                {
                    if (pendingFile.Operation == PushFileOperation.Generated)
                    {
                        _logger.LogInformation(
                            "Generated adjustment file {DestinationFile} from {SourceFile}",
                            pendingFile.DestinationPath,
                            pendingFile.SourcePath);
                    }
                    else
                    {
                        _logger.LogInformation(
                            "Copied adjustment file {SourceFile} to {DestinationFile}",
                            pendingFile.SourcePath,
                            pendingFile.DestinationPath);
                    }
                }

                _activity?.RecordPushed(estimation, Path.Combine(exportPath, Path.GetFileName(estimation.FileName)));
                return new AdjustmentPushResult(true, string.Empty);
            }
            catch (Exception ex)
            {
                // Rollback runs before logging, so targets are restored even if the log write
                // throws.
                RollBack(transactions);
                // Only DBF errors raised while a file was being rewritten get the detailed log.
                // Other failures are reported only through the returned message.
                if (ex is InvalidDataException && currentGeneratedFile.HasValue)
                {
                    var failedFile = currentGeneratedFile.Value;
                    _logger.LogError(
                        ex,
                        "Could not update DBF {SourceFile} for estimate file {EstimateFile} while staging push to {Target}. Read {BytesRead} bytes (minimum DBF header: {MinimumHeaderBytes} bytes). Reason: {Reason}",
                        failedFile.SourcePath,
                        Path.GetFileName(estimation.FileName),
                        failedFile.Target,
                        failedFile.BytesRead,
                        DbfLayout.MinimumHeaderBytes,
                        ex.Message);
                }
                // A cancellation also ends up here, as a failure result with the exception message
                // appended.
                return Failure(Loc.Get("ms_push_failed", "Failed to commit files") + ": " + ex.Message);
            }
            finally
            {
                // Runs on success and failure alike; after a successful install the backups of
                // replaced files are deleted here too. A target whose rollback could not restore
                // a backup keeps its transaction folder, where that original file now is.
                foreach (var transaction in transactions.Where(transaction => !transaction.RestoreFailed))
                {
                    TryDeleteDirectory(transaction.TransactionDirectory);
                }
            }

            // Skipped when no fingerprint was supplied. A mismatch throws IOException, which the
            // catch above turns into a rollback and a failure result.
            void VerifyUnchanged()
            {
                if (expectedSourceFingerprint == null)
                {
                    return;
                }

                // The group is looked up by export path plus prefix. A missing group fails the
                // check the same way as a changed fingerprint.
                var group = AutoPushMonitor.FindGroup(Path.Combine(exportPath, prefix), null);
                if (group == null || AutoPushMonitor.GetReadyFingerprint(group) != expectedSourceFingerprint)
                {
                    throw new IOException("Estimate source files changed before export could commit; retry the new version.");
                }
            }
        }

        /// <summary>
        /// Explicit targets win when there is at least one. Otherwise the trader path of every EMS
        /// source is used. Paths are trimmed, blanks are dropped, and paths are made absolute and
        /// deduplicated ignoring case, so " C:\T " and "c:\t" give a single target.
        /// </summary>
        private string[] ResolveTargets(IReadOnlyCollection<string>? traderTargets)
        {
            var candidates = traderTargets is { Count: > 0 }
                ? traderTargets
                : _globalState.EmsSources.Select(candidate => candidate.TraderPath);
            return candidates
                .Select(path => path?.Trim())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => Path.GetFullPath(path!))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// RO_ID is required, and Write throws when it is missing. The other fields are written
        /// only where the layout has them. Every record not marked deleted is updated.
        /// </summary>
        private void UpdateEnv(byte[] bytes, string roId, string estimateId, string fileName, DateTime? pushedAt)
        {
            var layout = DbfLayout.Parse(bytes);
            foreach (var recordOffset in layout.ActiveRecordOffsets(bytes))
            {
                layout.Write(bytes, recordOffset, "RO_ID", roId);
                layout.WriteIfPresent(bytes, recordOffset, "ESTFILE_ID", estimateId);
                // Without a push stamp, the four creation and transmission fields keep their
                // source values.
                if (pushedAt is { } stamp)
                {
                    var date = DateOnly.FromDateTime(stamp);
                    var time = TimeOnly.FromDateTime(stamp);
                    // For a 'D' field the date is written as yyyyMMdd, otherwise as MM/dd/yyyy.
                    // Times are written as HHmmss, as Write shows.
                    layout.WriteIfPresent(bytes, recordOffset, "CREATE_DT", date);
                    layout.WriteIfPresent(bytes, recordOffset, "CREATE_TM", time);
                    layout.WriteIfPresent(bytes, recordOffset, "TRANSMT_DT", date);
                    layout.WriteIfPresent(bytes, recordOffset, "TRANSMT_TM", time);
                }
                // The fix applies only to records whose EST_SYSTEM reads "M", ignoring case. A
                // blank or "0" type turns it off, and types other than "1" to "6" match no case
                // and change nothing.
                if (_globalState.FixMtoC &&
                    !string.IsNullOrWhiteSpace(_globalState.FixMtoCType) &&
                    _globalState.FixMtoCType != "0" &&
                    string.Equals(layout.Read(bytes, recordOffset, "EST_SYSTEM"), "M", StringComparison.OrdinalIgnoreCase))
                {
                    // Types 4 to 6 overwrite the ESTFILE_ID written above with the estimate file
                    // name. For example, type "6" on an "M" record sets EST_SYSTEM to "C" and
                    // writes the file name to both id fields.
                    switch (_globalState.FixMtoCType)
                    {
                        case "1":
                            layout.Write(bytes, recordOffset, "EST_SYSTEM", "C");
                            break;
                        case "2":
                            CopyEstimateIdToUniqueIdWhenBlank(layout, bytes, recordOffset);
                            break;
                        case "3":
                            layout.Write(bytes, recordOffset, "EST_SYSTEM", "C");
                            CopyEstimateIdToUniqueIdWhenBlank(layout, bytes, recordOffset);
                            break;
                        case "4":
                            layout.WriteIfPresent(bytes, recordOffset, "ESTFILE_ID", fileName);
                            break;
                        case "5":
                            layout.Write(bytes, recordOffset, "EST_SYSTEM", "C");
                            layout.WriteIfPresent(bytes, recordOffset, "ESTFILE_ID", fileName);
                            break;
                        case "6":
                            layout.Write(bytes, recordOffset, "EST_SYSTEM", "C");
                            layout.WriteIfPresent(bytes, recordOffset, "ESTFILE_ID", fileName);
                            layout.WriteIfPresent(bytes, recordOffset, "UNQFILE_ID", fileName);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Any failure, including a header that will not parse, returns false, and the caller then
        /// copies the file unchanged.
        /// </summary>
        private static bool TryStripAd1Privacy(byte[] bytes, IReadOnlyCollection<string> fieldNames)
        {
            try
            {
                // AD1 has the same fixed-width DBF record structure as ENV, but privacy only
                // blanks the consumer-provided character fields so other record state is unchanged.
                if (bytes.Length < 32)
                {
                    return false;
                }

                DbfLayout.Parse(bytes).ClearCharacterFields(bytes, fieldNames);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// UNQFILE_ID is filled only when blank. A layout without that field reads as blank, and
        /// WriteIfPresent then skips the write.
        /// </summary>
        private static void CopyEstimateIdToUniqueIdWhenBlank(DbfLayout layout, byte[] bytes, int recordOffset)
        {
            if (string.IsNullOrWhiteSpace(layout.Read(bytes, recordOffset, "UNQFILE_ID")))
            {
                layout.WriteIfPresent(bytes, recordOffset, "UNQFILE_ID", layout.Read(bytes, recordOffset, "ESTFILE_ID"));
            }
        }

        /// <summary>
        /// A record is skipped when its LINE_NO is not a number, when that number was already seen,
        /// or when no item has that number. A number is marked as seen before the item lookup, so
        /// later duplicates stay untouched even when the first occurrence had no item.
        /// </summary>
        private static void UpdateLin(byte[] bytes, IReadOnlyDictionary<int, LineItemModel> items, ISet<int> processedLineNumbers, string markRemovedType)
        {
            var layout = DbfLayout.Parse(bytes);
            foreach (var recordOffset in layout.ActiveRecordOffsets(bytes))
            {
                if (!int.TryParse(layout.Read(bytes, recordOffset, "LINE_NO"), NumberStyles.Any, CultureInfo.InvariantCulture, out var lineNo)
                    || !processedLineNumbers.Add(lineNo)
                    || !items.TryGetValue(lineNo, out var item))
                {
                    continue;
                }

                // Items not to be ordered only get the removal type in PART_TYPE, and their other
                // fields stay as they are.
                if (item.Action == ProcessType.Not_To_Order)
                {
                    layout.Write(bytes, recordOffset, "PART_TYPE", markRemovedType);
                    continue;
                }
                // Items with the default action have all six fields overwritten. Items with any
                // other action leave their record unchanged.
                if (item.Action == default(ProcessType))
                {
                    layout.Write(bytes, recordOffset, "PART_TYPE", item.PartsTypeCode);
                    layout.Write(bytes, recordOffset, "LINE_DESC", item.Description);
                    layout.Write(bytes, recordOffset, "OEM_PARTNO", item.PartsNum);
                    layout.Write(bytes, recordOffset, "ALT_PARTNO", item.AltPartsNum);
                    layout.Write(bytes, recordOffset, "ACT_PRICE", item.AmtAfterDisc);
                    layout.Write(bytes, recordOffset, "PART_QTY", item.Qty);
                }
            }
        }

        /// <summary>
        /// Each failure is swallowed so that one stuck file does not stop the others from being
        /// restored; it marks the target, so that its backups are kept.
        /// </summary>
        private static void RollBack(IEnumerable<TargetTransaction> transactions)
        {
            // Targets and their files are undone in reverse install order.
            foreach (var transaction in transactions.Reverse())
            {
                foreach (var installedPath in transaction.InstalledFiles.AsEnumerable().Reverse())
                {
                    try
                    {
                        // The installed file is deleted first; it may be absent if its install
                        // move failed. The backup, if one exists, is then moved back to the same
                        // path.
                        if (File.Exists(installedPath))
                        {
                            File.Delete(installedPath);
                        }
                        var backupPath = Path.Combine(transaction.BackupDirectory, Path.GetFileName(installedPath));
                        if (File.Exists(backupPath))
                        {
                            File.Move(backupPath, installedPath);
                        }
                    }
                    catch
                    {
                        transaction.RestoreFailed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Cleanup failures are ignored, so a leftover transaction folder never turns a push into a
        /// failure.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch
            {
            }
        }

        private static AdjustmentPushResult Failure(string message) => new(false, message);

        /// <summary>
        /// Holds one target's transaction folders, the files staged for it and the destination
        /// paths already claimed by the install.
        /// </summary>
        private sealed record TargetTransaction(string TargetDirectory, string TransactionDirectory, string StagedDirectory, string BackupDirectory)
        {
            public List<PendingPushFile> PendingFiles { get; } = [];
            public List<string> InstalledFiles { get; } = [];
            /// <summary>
            /// When set, the finally block in Push keeps this transaction folder, because its
            /// backup folder may still hold an original file.
            /// </summary>
            public bool RestoreFailed { get; set; }
        }

        private sealed record PendingPushFile(string SourcePath, string StagedPath, string DestinationPath, PushFileOperation Operation);
        /// <summary>
        /// Used only to choose the log message after install.
        /// </summary>
        private enum PushFileOperation
        {
            Generated,
            Copied
        }

        /// <summary>
        /// Minimal DBF writer for fixed-width records: updates every active record in place
        /// while preserving unrelated field values and record widths.
        /// </summary>
        private sealed class DbfLayout
        {
            /// <summary>
            /// Field names are upper-cased in Parse and looked up ignoring case. Two fields with
            /// the same name make ToDictionary throw.
            /// </summary>
            private readonly Dictionary<string, Field> _fields;
        /// <summary>
        /// The standard fixed-size DBF header that contains both the file identifier and
        /// the two counts used for every following length calculation.
        /// </summary>
            internal const int MinimumHeaderBytes = 33;

            private DbfLayout(int recordCount, int headerLength, int recordLength, IEnumerable<Field> fields)
            {
                RecordCount = recordCount;
                HeaderLength = headerLength;
                RecordLength = recordLength;
                _fields = fields.ToDictionary(field => field.Name, StringComparer.OrdinalIgnoreCase);
            }

            private int RecordCount { get; }
            private int HeaderLength { get; }
            private int RecordLength { get; }

            public static DbfLayout Parse(byte[] bytes)
            {
                if (bytes.Length < MinimumHeaderBytes)
                {
                    throw new InvalidDataException("The DBF file is too short.");
                }

                // Record count is read at byte 4, header length at byte 8 and record length at
                // byte 10. The checked cast throws OverflowException for a count above
                // int.MaxValue.
                var recordCount = checked((int)BitConverter.ToUInt32(bytes, 4));
                var headerLength = BitConverter.ToUInt16(bytes, 8);
                var recordLength = BitConverter.ToUInt16(bytes, 10);
                if (headerLength < MinimumHeaderBytes || recordLength < 2 || headerLength > bytes.Length)
                {
                    throw new InvalidDataException("The DBF header is invalid.");
                }

                var fields = new List<Field>();
                // Field offsets start at 1 because the first byte of each record is its deletion
                // flag.
                var offset = 1;
                // Field descriptors are 32 bytes each, starting at byte 32. They end at a 0x0D
                // byte or where the header ends. Each has the name in bytes 0–10, the type at 11,
                // the length at 16 and the decimals at 17.
                for (var position = 32; position + 31 < headerLength && bytes[position] != 0x0D; position += 32)
                {
                    var name = System.Text.Encoding.ASCII.GetString(bytes, position, 11).Trim('\0', ' ').ToUpperInvariant();
                    var length = bytes[position + 16];
                    var decimals = bytes[position + 17];
                    if (!string.IsNullOrWhiteSpace(name) && length > 0)
                    {
                        fields.Add(new Field(name, (char)bytes[position + 11], length, decimals, offset));
                    }
                    // The offset advances even for skipped unnamed fields, so the fields after
                    // them keep their true positions. For example, C(10) then N(8) gives offsets 1
                    // and 11 and needs a record length of at least 19.
                    offset += length;
                }
                if (offset > recordLength)
                {
                    throw new InvalidDataException("The DBF record layout is invalid.");
                }

                return new DbfLayout(recordCount, headerLength, recordLength, fields);
            }

            /// <summary>
            /// Stops at the first record that would run past the buffer. Records whose flag byte is
            /// '*' (0x2A) are deleted and skipped.
            /// </summary>
            public IEnumerable<int> ActiveRecordOffsets(byte[] bytes)
            {
                for (var index = 0; index < RecordCount; index++)
                {
                    var offset = HeaderLength + index * RecordLength;
                    if (offset + RecordLength > bytes.Length) yield break;
                    if (bytes[offset] != 0x2A) yield return offset;
                }
            }

            public string Read(byte[] bytes, int recordOffset, string fieldName)
            {
                if (!_fields.TryGetValue(fieldName, out var field))
                {
                    return string.Empty;
                }
                // An unknown field reads as empty. Values are decoded as Latin-1, and NUL and
                // space padding is trimmed.
                return System.Text.Encoding.Latin1.GetString(bytes, recordOffset + field.Offset, field.Length).Trim('\0', ' ');
            }

            public void WriteIfPresent(byte[] bytes, int recordOffset, string fieldName, object value)
            {
                if (_fields.ContainsKey(fieldName))
                {
                    Write(bytes, recordOffset, fieldName, value);
                }
            }

            public void Write(byte[] bytes, int recordOffset, string fieldName, object? value)
            {
                if (!_fields.TryGetValue(fieldName, out var field))
                {
                    throw new InvalidDataException($"Required DBF field '{fieldName}' is missing.");
                }
                // A null value becomes an empty string for character fields and 0 for numeric
                // ones, because Convert.ToDecimal returns 0 for null.
                var text = value switch
                {
                    DateOnly date => date.ToString(field.Type == 'D' ? "yyyyMMdd" : "MM/dd/yyyy", CultureInfo.InvariantCulture),
                    TimeOnly time => time.ToString("HHmmss", CultureInfo.InvariantCulture),
                    _ => field.Type is 'N' or 'F' ? FormatNumber(value, field.Decimals) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
                };
                var encoded = System.Text.Encoding.Latin1.GetBytes(text);
                if (encoded.Length > field.Length)
                {
                    // Only plain text may be cut to the field width; other values would be corrupted.
                    if (field.Type != 'C' || value is DateOnly or TimeOnly)
                    {
                        throw new InvalidDataException($"Value for DBF field '{fieldName}' exceeds its {field.Length}-byte width.");
                    }
                    // For example, "ABCDEFGH" in a 5-byte C field is stored as "ABCDE".
                    encoded = encoded[..field.Length];
                }
                var destination = bytes.AsSpan(recordOffset + field.Offset, field.Length);
                destination.Fill((byte)' ');
                // The field is space-filled first. Numbers are right-aligned and everything else
                // is left-aligned, so 12.5 in an N(8,2) field becomes "   12.50".
                var start = field.Type is 'N' or 'F' ? field.Length - encoded.Length : 0;
                encoded.CopyTo(destination[start..]);
            }

            /// <summary>
            /// Unlike ActiveRecordOffsets, this loop blanks the chosen fields in every record slot,
            /// including deleted records. Fields that are not of type 'C' are never touched.
            /// </summary>
            public void ClearCharacterFields(byte[] bytes, IReadOnlyCollection<string> fieldNames)
            {
                // A HashSet passed in is used with its own comparer, while any other collection is
                // matched ignoring case.
                var names = fieldNames as HashSet<string> ?? new HashSet<string>(fieldNames, StringComparer.OrdinalIgnoreCase);
                var fields = _fields.Values.Where(field => field.Type == 'C' && names.Contains(field.Name)).ToArray();
                if (fields.Length == 0)
                {
                    return;
                }

                for (var index = 0; index < RecordCount; index++)
                {
                    var recordOffset = HeaderLength + index * RecordLength;
                    if (recordOffset + RecordLength > bytes.Length)
                    {
                        break;
                    }

                    foreach (var field in fields)
                    {
                        bytes.AsSpan(recordOffset + field.Offset, field.Length).Fill((byte)' ');
                    }
                }
            }

            private static string FormatNumber(object? value, int decimals)
            {
                // Decimals set the number of fixed places, so 3.456 with two decimals gives
                // "3.46", and with zero decimals 3.6 gives "4".
                var number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return decimals <= 0 ? number.ToString("0", CultureInfo.InvariantCulture) : number.ToString("0." + new string('0', decimals), CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Offset is counted from the start of the record, including the flag byte.
            /// </summary>
            private sealed record Field(string Name, char Type, int Length, int Decimals, int Offset);
        }
    }
}
