/*
 * Reads EMS estimates from shop export folders, where one estimate is a set of DBF files sharing a
 * base name, and turns them into Estimation rows, line-item results and server payloads.
 * LoadEstimationsAsync walks every configured source and groups each recent ENV with its sibling
 * files. It keeps a per-source cache keyed by that base name, so unchanged estimates are not
 * reread and an unreachable folder still shows its last list. BuildScheduledPayloadAsync first
 * awaits the line-item loader, copies its shop name and identifiers onto the estimation, then
 * rereads the LIN and AD2 files. The task and single-file loaders share the grouping and parsing
 * but skip the cache.
 */
using System.IO;
using System.Text.RegularExpressions;
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.ViewModels;

namespace ZenbeVo.Desktop.Services;

public class EmsFileService : IEmsFileService
{
    /// <summary>
    /// Supplies the configured sources, the load period and count used to pick files, and the
    /// client and workstation stamped on every AD2 audit.
    /// </summary>
    private readonly IGlobalState _globalState;
    /// <summary>
    /// Guards every read and write of the cache dictionary, because several loader tasks can run on
    /// pool threads at once.
    /// </summary>
    private readonly object _cacheLock = new();
    /// <summary>
    /// Maps a cleaned export path, compared case-insensitively, to that source's estimates keyed by
    /// base name. Each pass replaces a source's inner dictionary whole and never edits it in place,
    /// so a copy taken under the lock stays consistent.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, CachedEstimate>> _estimateCacheBySource =
        new(StringComparer.OrdinalIgnoreCase);

    public EmsFileService(IGlobalState globalState)
    {
        _globalState = globalState;
    }

    /// <summary>
    /// Loads the current estimate list from every configured source. A source that fails partway
    /// keeps its last cached estimates in the result, so one unreachable shop never empties the
    /// list. Files older than sourceDays are deleted from each export folder first, and adjusted
    /// files older than traderDays from each trader folder; 0 deletes nothing.
    /// </summary>
    public Task<List<Estimation>> LoadEstimationsAsync(int sourceDays, int traderDays)
    {
        // The whole scan runs on a pool thread and processes sources one after another, so the
        // returned list follows the configured source order.
        return Task.Run(() =>
        {
            var estimations = new List<Estimation>();
            // Collects the cleaned path of each source reached on this pass; the pruning step
            // after the loop uses it to tell live cache entries from stale ones.
            var activeSourcePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sources = _globalState.GetEstimateSources();

            foreach (var source in sources)
            {
                // A blank folder is skipped before its path reaches activeSourcePaths, so the
                // pruning step at the end drops that source's cache too. A folder that can't be
                // reached fails its listing below and keeps its cached estimates.
                if (string.IsNullOrWhiteSpace(source.ExportPath))
                {
                    continue;
                }

                // Computed before the try block, because the catch block also needs it to mark
                // cached estimates it appends.
                var isFromPdfSource = _globalState.IsPdfEmsSourcePath(source.ExportPath);

                try
                {
                    var sourcePath = EmsPathAccess.Clean(source.ExportPath);
                    // The path counts as active as soon as it is cleaned, so a source that fails
                    // after this point keeps its cache past the pruning step.
                    activeSourcePaths.Add(sourcePath);

                    if (sourceDays > 0)
                    {
                        // Export-folder cleanup runs only for a positive day count. The trader
                        // cleanup below is called on every pass and is given an empty string when
                        // TraderPath is null.
                        EmsEstimateCleanup.DeleteOldEstimateFiles(source.ExportPath, sourceDays);
                    }
                    EmsEstimateCleanup.DeleteOldEstimateFiles(source.TraderPath ?? string.Empty, traderDays);

                    var directory = new DirectoryInfo(source.ExportPath);
                    // Non-empty files of any extension are kept, and ENV files are kept even at
                    // zero bytes. A zero-byte ENV can then still become a primary file and fall
                    // back to its cached estimate.
                    var allFiles = directory.GetFiles("*.*", SearchOption.TopDirectoryOnly)
                        .Where(f => !string.IsNullOrWhiteSpace(f.Name)
                            && (f.Length > 0 || f.Extension.Equals(".ENV", StringComparison.OrdinalIgnoreCase)))
                        .ToList();

                    // Parity note: the legacy loader did not apply source-file
                    // filters here; filters were applied only to completed rows.
                    var cutoffDate = EmsLoadingPolicy.GetCutoffDate(_globalState.LoadPeriod, DateTime.Now);
                    var maxFiles = EmsLoadingPolicy.GetMaxFiles(_globalState.LoadNumber);

                    // Primary files are the ENV files newer than the cutoff, newest first, capped
                    // at maxFiles. The cutoff and cap look only at the ENV's own write time, while
                    // cache reuse below compares the newest time in the whole group.
                    var primaryFiles = allFiles
                        .Where(f => f.Extension.Equals(".ENV", StringComparison.OrdinalIgnoreCase))
                        .Where(f => f.LastWriteTime > cutoffDate)
                        .OrderByDescending(f => f.LastWriteTime)
                        .Take(maxFiles)
                        .ToList();

                    // A private copy of the cached entries is taken under the lock, so the long
                    // file work below runs without holding it.
                    Dictionary<string, CachedEstimate> previousEntries;
                    lock (_cacheLock)
                    {
                        previousEntries = new Dictionary<string, CachedEstimate>(
                            _estimateCacheBySource.TryGetValue(sourcePath, out var cachedEntries)
                                ? cachedEntries
                                : new Dictionary<string, CachedEstimate>(),
                            StringComparer.OrdinalIgnoreCase);
                    }

                    // Keyed by estimate prefix (not file name). Each estimate has multiple component files
                    // (e.g. HA0052033.ENV, HA0052033.VEH, HA0052033.AD1), but users think of one estimate.
                    // Keying by prefix ensures updates to any estimate component file bypass the age cap.
                    var currentEntries = new Dictionary<string, CachedEstimate>(StringComparer.OrdinalIgnoreCase);

                    foreach (var primaryFile in primaryFiles)
                    {
                        // For example, HA0052033.ENV gives the key HA0052033, which both selects
                        // the group members and looks up the cache entry.
                        var prefix = GetEstimatePrefix(primaryFile);
                        // Group membership is by the estimate's files, and the group includes the
                        // ENV file itself.
                        var groupFiles = allFiles
                            .Where(f => EmsEstimateCleanup.IsEstimateFile(f.Name, prefix))
                            .ToList();
                        // The group's newest UTC write time becomes the change stamp. If the ENV
                        // was written at T1 and its VEH at the later T2, the stamp is T2; a later
                        // rewrite of the AD1 at T3 changes it again and forces a reread. The ENV's
                        // own time is used only when no group member matches.
                        var sourceLastWriteUtc = groupFiles.Count == 0
                            ? primaryFile.LastWriteTimeUtc.Ticks
                            : groupFiles.Max(file => file.LastWriteTimeUtc.Ticks);

                        // Reuse estimations whose estimate component files have not changed. Requerying the
                        // shop can create the legacy ENV before it writes every component-file revision.
                        Estimation? estimation;
                        // A cache hit needs the same key and exactly the same tick stamp. The
                        // reused Estimation is the same object held by the cache, so changes made
                        // to it elsewhere carry into this pass.
                        if (previousEntries.TryGetValue(prefix, out var previousEntry)
                            && previousEntry.LastModifiedUtcTicks == sourceLastWriteUtc)
                        {
                            estimation = previousEntry.Estimation;
                        }
                        else
                        {
                            // Only IOException is handled here. Any other exception from parsing
                            // leaves this source's loop for the outer catch, which ends the
                            // source's pass and leaves its cache unchanged.
                            try
                            {
                                // Zero-byte ENV files are skipped until their revision completes.
                                estimation = primaryFile.Length > 0
                                    ? ProcessSingleEstimate(primaryFile, groupFiles, source.Name, true)
                                    : null;
                            }
                            catch (IOException)
                            {
                                estimation = null;
                            }

                            // A freshly parsed estimate would lose the adjustment state recorded
                            // on the earlier object, so IsAdjusted and the new RO and file ids are
                            // copied across.
                            if (estimation != null && previousEntry != null)
                            {
                                estimation.IsAdjusted = previousEntry.Estimation.IsAdjusted;
                                estimation.NewRoId = previousEntry.Estimation.NewRoId;
                                estimation.NewFileId = previousEntry.Estimation.NewFileId;
                            }
                        }

                        // When parsing gives nothing, the cached estimate is kept together with
                        // its old stamp. The next pass then compares against that old stamp and
                        // tries the parse again once the files change.
                        if (estimation == null && previousEntry != null)
                        {
                            estimation = previousEntry.Estimation;
                            sourceLastWriteUtc = previousEntry.LastModifiedUtcTicks;
                        }

                        if (estimation != null)
                        {
                            // Set on every estimate listed, reused ones included, so a source
                            // moved into or out of the PDF set is shown correctly at once.
                            estimation.IsFromPdfSource = isFromPdfSource;
                            estimations.Add(estimation);
                            // Only estimates placed in the result enter the new cache. An ENV that
                            // drops out of the cutoff or the cap is therefore forgotten on the
                            // next pass.
                            currentEntries[prefix] = new CachedEstimate(sourceLastWriteUtc, estimation);
                        }
                    }

                    lock (_cacheLock)
                    {
                        // The new dictionary replaces the old one whole. With two overlapping
                        // calls, whichever finishes a source last decides its cache.
                        _estimateCacheBySource[sourcePath] = currentEntries;
                    }
                }
                catch (Exception ex)
                {
                    // Parity with legacy resilience: one broken/removed source must not abort the full list refresh.
                    Console.WriteLine($"[EmsFileService] Error processing source {source.Name}: {ex.Message}");

                    // For resilience, if a shop is unreachable (for example laptop off-network),
                    // append its last successful cached estimations so local estimates remain visible.
                    lock (_cacheLock)
                    {
                        // The path is cleaned again because sourcePath from the try block is out
                        // of scope here. This matches the key written in the try block.
                        if (_estimateCacheBySource.TryGetValue(
                            EmsPathAccess.Clean(source.ExportPath),
                            out var cachedEntries))
                        {
                            // Estimates this source already added before it failed stay in the
                            // list. A cached one is appended only when no listed item has the same
                            // source name and file name, so nothing shows twice.
                            foreach (var cached in cachedEntries.Values)
                            {
                                if (!estimations.Any(item =>
                                        item.Source == source.Name && item.FileName == cached.Estimation.FileName))
                                {
                                    // This changes the cached object itself, the same instance
                                    // that the next pass reuses.
                                    cached.Estimation.IsFromPdfSource = isFromPdfSource;
                                    estimations.Add(cached.Estimation);
                                }
                            }
                        }
                    }
                }
            }

            // Drops caches for sources that were removed, or whose folder was blank on this pass.
            lock (_cacheLock)
            {
                // The stale keys are copied to a list first, because removing keys from a
                // dictionary while enumerating it throws.
                var staleSources = _estimateCacheBySource.Keys
                    .Where(path => !activeSourcePaths.Contains(path))
                    .ToList();
                foreach (var stalePath in staleSources)
                {
                    _estimateCacheBySource.Remove(stalePath);
                }
            }

            // The result holds each source's estimates newest first, in source order. A failed
            // source's cached entries follow its partial results in the cache dictionary's order.
            return estimations;
        });
    }

    /// <summary>
    /// Identifies files that belong to the same estimate package by their upper-cased
    /// file name without the extension.
    /// </summary>
    private static string GetEstimatePrefix(FileInfo file)
    {
        // Upper-casing makes HA0052033.env and HA0052033.ENV give the same key. For names of four
        // characters or fewer, the whole upper-cased name is returned unchanged, for example ABCD
        // stays ABCD.
        var upper = file.Name.ToUpperInvariant();
        // Remove last 4 chars (e.g. .ENV, .VEH, .AD1, .LIN, .PRT) to get the estimate root name.
        // Root names may be short (for example "HA7872Q.ENV"), so always preserve a stable grouping key.
        return upper.Length > 4 ? upper.Substring(0, upper.Length - 4) : upper;
    }

    /// <summary>
    /// Builds one Estimation from an ENV file and its group, or returns null when the ENV has no
    /// ESTFILE_ID column. A blank id is also rejected unless allowBlankEstimateId is true, as the
    /// list and single-file loaders pass. Exceptions from reading the ENV itself are not caught
    /// here; only failures reading group members are swallowed.
    /// </summary>
    private static Estimation? ProcessSingleEstimate(
        FileInfo primaryFile,
        List<FileInfo> groupFiles,
        string sourceName,
        bool allowBlankEstimateId = false)
    {
        // The stored FileName is upper case. LoadAdjustment and BuildScheduledPayloadAsync later
        // derive the base name and the file path from it.
        var upperName = primaryFile.Name.ToUpperInvariant();

        var envData = DbfReader.ReadFirstRecord(primaryFile.FullName);

        // A record without the column, including an empty record, means the file is not treated as
        // an estimate.
        if (!envData.ContainsKey("ESTFILE_ID"))
        {
            return null;
        }

        var estFileId = DbfReader.GetJavaFieldValue(envData, "ESTFILE_ID");

        if (!allowBlankEstimateId && string.IsNullOrWhiteSpace(estFileId))
        {
            return null;
        }

        // Text fields start as empty strings rather than null, so a missing VEH or AD1 file still
        // leaves values that BuildScheduledPayloadAsync can trim.
        var estimation = new Estimation
        {
            FileId = estFileId,
            EstimateId = estFileId,
            FileName = upperName,
            FileDate = primaryFile.LastWriteTime,
            Source = sourceName,
            Vin = "",
            Year = "",
            Make = "",
            Model = "",
            OwnerFirstName = "",
            OwnerLastName = "",
            ClaimNum = "",
            RoId = ""
        };

        // Members are read in directory-listing order and a later file of the same extension
        // overwrites earlier values. The ENV is read a second time here to pick up RO_ID.
        foreach (var file in groupFiles)
        {
            try
            {
                var ext = file.Extension.ToUpperInvariant();
                // Only each member's first record is used.
                var data = DbfReader.ReadFirstRecord(file.FullName);

                if (data.Count > 0)
                {
                    if (ext == ".ENV")
                    {
                        // An RO_ID of "0" counts as no repair order and leaves RoId empty.
                        var roId = DbfReader.GetJavaFieldValue(data, "RO_ID");
                        if (!string.IsNullOrWhiteSpace(roId) && roId != "0")
                            estimation.RoId = roId;
                    }
                    else if (ext == ".VEH")
                    {
                        // The field names are passed in priority order to the lookup, one list for
                        // each value.
                        var year = DbfReader.GetJavaFieldValue(data, "V_MODEL_YR", "MODEL_YR");
                        if (!string.IsNullOrWhiteSpace(year))
                            estimation.Year = year;

                        var make = DbfReader.GetJavaFieldValue(data, "V_MAKEDESC", "MAKEDESC", "V_MAKECODE", "MAKECODE");
                        if (!string.IsNullOrWhiteSpace(make))
                            estimation.Make = make;

                        var model = DbfReader.GetJavaFieldValue(data, "V_MODEL", "MODEL");
                        if (!string.IsNullOrWhiteSpace(model))
                            estimation.Model = model;

                        var vin = DbfReader.GetJavaFieldValue(data, "V_VIN", "VIN", "V_VIN_NUM");
                        if (!string.IsNullOrWhiteSpace(vin))
                            estimation.Vin = vin;
                    }
                    else if (ext == ".AD1")
                    {
                        var firstName = DbfReader.GetJavaFieldValue(data, "INSD_FN", "FIRST_NAME");
                        if (!string.IsNullOrWhiteSpace(firstName))
                            estimation.FirstName = firstName;

                        var lastName = DbfReader.GetJavaFieldValue(data, "INSD_LN", "LAST_NAME");
                        if (!string.IsNullOrWhiteSpace(lastName))
                            estimation.LastName = lastName;

                        var insurer = DbfReader.GetJavaFieldValue(data, "INS_CO_NM", "INSURER");
                        if (!string.IsNullOrWhiteSpace(insurer))
                            estimation.InsuranceCompany = insurer;

                        var ownerFirstName = DbfReader.GetJavaFieldValue(data, "OWNR_FN", "OWNER_FIRST");
                        if (!string.IsNullOrWhiteSpace(ownerFirstName))
                            estimation.OwnerFirstName = ownerFirstName;

                        var ownerLastName = DbfReader.GetJavaFieldValue(data, "OWNR_LN", "OWNER_LAST");
                        if (!string.IsNullOrWhiteSpace(ownerLastName))
                            estimation.OwnerLastName = ownerLastName;

                        var claimNum = DbfReader.GetJavaFieldValue(data, "CLM_NO", "CLAIM_NO");
                        if (!string.IsNullOrWhiteSpace(claimNum))
                            estimation.ClaimNum = claimNum;

                        var claimCity = DbfReader.GetJavaFieldValue(data, "CLM_CITY", "CITY");
                        if (!string.IsNullOrWhiteSpace(claimCity))
                            estimation.ClaimCity = claimCity;

                        var claimCountry = DbfReader.GetJavaFieldValue(data, "CLM_CTRY", "COUNTRY");
                        if (!string.IsNullOrWhiteSpace(claimCountry))
                            estimation.ClaimCountry = claimCountry;
                    }
                }
            }
            catch
            {
                // Ignore partial failures in peripheral files, or missing .VEH/.AD1 files
            }
        }

        if (string.IsNullOrWhiteSpace(estimation.Make))
        {
            // A make placeholder is always set, so every estimate built here carries a non-blank
            // make.
            estimation.Make = "UNDEFINED";
        }

        return estimation;
    }

    public Task<AdjustmentLoadResult> LoadLineItemsAsync(Estimation estimation)
    {
        // Runs on a pool thread and takes no cancellation token. Exceptions from reading the LIN
        // file fault the returned task.
        return Task.Run(() => LoadAdjustment(estimation));
    }

    private AdjustmentLoadResult LoadAdjustment(Estimation estimation)
    {
        // Returned unchanged whenever the source or folder cannot be found, so callers see no
        // error text and an empty item list in that case.
        var result = new AdjustmentLoadResult();
        // The source is matched by name, ignoring case; with duplicate names the first configured
        // one wins.
        var source = _globalState.GetEstimateSources()
            .FirstOrDefault(candidate => string.Equals(candidate.Name, estimation.Source, StringComparison.OrdinalIgnoreCase));

        if (source == null || string.IsNullOrWhiteSpace(estimation.FileName))
        {
            return result;
        }

        // An adjusted estimate is read from the trader folder and any other from the export
        // folder, so line items follow where the adjusted copy was written.
        var sourcePath = estimation.IsAdjusted ? source.TraderPath : source.ExportPath;
        sourcePath = EmsPathAccess.Clean(sourcePath);
        if (string.IsNullOrWhiteSpace(sourcePath) || !Directory.Exists(sourcePath))
        {
            return result;
        }

        // Read all component files for this estimate and fill fields that are
        // already supported by the local Estimation model/UI.
        var prefix = GetEstimatePrefix(new FileInfo(estimation.FileName));
        // The folder is listed once, and that listing serves the LIN, ENV and AD2 lookups. LIN and
        // ENV need an exact base-name match, while AD2 files use the broader estimate-file test.
        var files = new DirectoryInfo(sourcePath)
            .GetFiles("*.*", SearchOption.TopDirectoryOnly)
            .ToList();
        var linFile = files.FirstOrDefault(file =>
            Path.GetFileNameWithoutExtension(file.Name).Equals(prefix, StringComparison.OrdinalIgnoreCase)
            && file.Extension.Equals(".LIN", StringComparison.OrdinalIgnoreCase));
        var envFile = files.FirstOrDefault(file =>
            Path.GetFileNameWithoutExtension(file.Name).Equals(prefix, StringComparison.OrdinalIgnoreCase)
            && file.Extension.Equals(".ENV", StringComparison.OrdinalIgnoreCase));

        // The path is set even when the file is no longer present.
        result.EmsFullPath = Path.Combine(sourcePath, estimation.FileName);
        // The AD2 and ENV data are read before the LIN checks, so the shop name and identifiers
        // are filled even when the LIN file is missing or empty.
        ReadAd2(estimation, files, prefix, result);
        ReadAdjustmentEnvironment(envFile, result);

        // A missing LIN file is not an error: the result just has no items.
        if (linFile == null)
        {
            return result;
        }
        if (linFile.Length == 0)
        {
            // An empty LIN file sets the error text, and BuildScheduledPayloadAsync treats that as
            // a reason to build no payload.
            result.ErrorMessage = $"Estimate line file {linFile.Name} is empty";
            return result;
        }

        // Line numbers already seen. The first row with a given number is kept and later rows with
        // that number are skipped.
        var duplicateHistory = new HashSet<int>();
        // This read is outside the per-row try, so a file that cannot be opened faults the whole
        // load.
        var linRecords = DbfReader.ReadAllRecords(linFile.FullName);
        foreach (var record in linRecords)
        {
            try
            {
                // A missing column raises InvalidDataException, which the catch below turns into
                // the end of the row loop.
                RequireFields(record, "LINE_NO", "LINE_IND", "LINE_DESC", "PART_TYPE", "GLASS_FLAG",
                    "OEM_PARTNO", "ALT_PARTNO", "ACT_PRICE", "PART_QTY");
                var lineNumber = ParseJavaInt(record["LINE_NO"]);
                if (!duplicateHistory.Add(lineNumber))
                {
                    continue;
                }
                var price = ParseJavaDouble(record["ACT_PRICE"]);
                // Both type fields come from PART_TYPE, and the discounted amount starts equal to
                // the price.
                result.Items.Add(new LineItemModel
                {
                    LineNum = lineNumber,
                    Qty = ParseJavaInt(record["PART_QTY"]),
                    PartsTypeCode = record["PART_TYPE"].Trim(),
                    PartsTypeName = record["PART_TYPE"].Trim(),
                    Description = record["LINE_DESC"].Trim(),
                    PartsNum = record["OEM_PARTNO"].Trim(),
                    AltPartsNum = record["ALT_PARTNO"].Trim(),
                    IsGlass = ParseJavaBoolean(record["GLASS_FLAG"]),
                    LineInd = record["LINE_IND"].Trim(),
                    Amount = price,
                    AmtAfterDisc = price
                });
            }
            catch (Exception ex)
            {
                // Match the legacy parser boundary: keep valid rows from a
                // damaged estimate instead of turning the whole file into a
                // fatal UI exception.
                Console.WriteLine($"[EmsFileService] Invalid LIN row in {linFile.FullName}: {ex.Message}");
                // For example, if rows 1 to 4 parse and row 5 has a bad price, Items holds rows 1
                // to 4 and rows 6 onward are not read.
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Fills result.ShopName from the first AD2 record that has a company name or an address, and
    /// always sets the audit. With several AD2 files, the audit shows the one where that record
    /// was found, or else the last one, and the error text is from the last failure.
    /// </summary>
    private void ReadAd2(
        Estimation estimation,
        IEnumerable<FileInfo> files,
        string prefix,
        AdjustmentLoadResult result)
    {
        // These values sit outside the loops so the audit can report them after a failure. Without
        // a match they hold the last record read.
        var shopName = string.Empty;
        var shopAddress = string.Empty;
        var fileName = string.Empty;
        var error = string.Empty;
        foreach (var file in files.Where(candidate =>
            EmsEstimateCleanup.IsEstimateFile(candidate.Name, prefix)
            && candidate.Extension.Equals(".AD2", StringComparison.OrdinalIgnoreCase)))
        {
            fileName = file.FullName;
            try
            {
                // Records are read in file order and the first one with a company name or an
                // address line wins.
                foreach (var record in DbfReader.ReadAllRecords(file.FullName))
                {
                    shopName = DbfReader.GetJavaFieldValue(record, "RF_CO_NM");
                    shopAddress = DbfReader.GetJavaFieldValue(record, "RF_ADDR1");
                    if (!string.IsNullOrWhiteSpace(shopName) || !string.IsNullOrWhiteSpace(shopAddress))
                    {
                        result.ShopName = shopName;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            // The inner break leaves only the record loop, so this check stops the scan of further
            // AD2 files once a match is found.
            if (!string.IsNullOrWhiteSpace(shopName) || !string.IsNullOrWhiteSpace(shopAddress))
            {
                break;
            }
        }

        result.Ad2Audit = new ClientAd2AuditDto
        {
            ClientId = _globalState.ClientId,
            Workstation = _globalState.Workstation,
            Estimate = estimation.FileName,
            Vin = estimation.Vin,
            Ad2FileName = fileName,
            RfCoNm = shopName,
            RfAddr1 = shopAddress,
            Error = error
        };
    }

    private static void ReadAdjustmentEnvironment(FileInfo? envFile, AdjustmentLoadResult result)
    {
        if (envFile == null)
        {
            return;
        }

        // Every record is read and a later non-blank value overwrites an earlier one.
        foreach (var record in DbfReader.ReadAllRecords(envFile.FullName))
        {
            var roId = DbfReader.GetJavaFieldValue(record, "RO_ID");
            if (!string.IsNullOrWhiteSpace(roId) && roId != "0")
            {
                result.RoId = roId;
            }

            var estimateId = DbfReader.GetJavaFieldValue(record, "ESTFILE_ID");
            if (!string.IsNullOrWhiteSpace(estimateId))
            {
                result.EstimateId = estimateId;
            }

            // FileId prefers UNQFILE_ID and falls back to ESTFILE_ID. A record with UNQFILE_ID
            // blank and ESTFILE_ID "E1" sets FileId to "E1".
            var fileId = DbfReader.GetJavaFieldValue(record, "UNQFILE_ID");
            if (!string.IsNullOrWhiteSpace(fileId))
            {
                result.FileId = fileId;
            }
            else if (!string.IsNullOrWhiteSpace(estimateId))
            {
                result.FileId = estimateId;
            }
        }
    }

    /// <summary>
    /// Only the presence of a key is checked. An empty value passes here and then fails in the
    /// number parsers.
    /// </summary>
    private static void RequireFields(Dictionary<string, string> record, params string[] fields)
    {
        foreach (var field in fields)
        {
            if (!record.ContainsKey(field))
            {
                throw new InvalidDataException($"Required DBF field '{field}' is missing.");
            }
        }
    }

    private static int ParseJavaInt(string value)
    {
        // NumberStyles.Any with the invariant culture accepts signs, decimals and thousands
        // separators. For example, "1,234" gives 1234 and an empty string fails.
        if (!decimal.TryParse(
                value,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed))
        {
            throw new InvalidDataException($"'{value}' is not a valid EMS number.");
        }

        // The fraction is dropped toward zero: "12.7" gives 12 and "-3.9" gives -3. A value
        // outside the int range makes decimal.ToInt32 throw OverflowException, which also ends the
        // LIN row loop.
        return decimal.ToInt32(decimal.Truncate(parsed));
    }

    private static double ParseJavaDouble(string value)
    {
        // Same number styles as the int parser, so "1,234.50" gives 1234.5; text that does not
        // parse throws and ends the row loop.
        if (!double.TryParse(
                value,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed))
        {
            throw new InvalidDataException($"'{value}' is not a valid EMS amount.");
        }

        return parsed;
    }

    /// <summary>
    /// Case-insensitive. Bool accepts only the listed spellings.
    /// </summary>
    private static bool ParseJavaBoolean(string value)
        => value.Equals("T", StringComparison.OrdinalIgnoreCase)
           || value.Equals("Y", StringComparison.OrdinalIgnoreCase)
           || value.Equals("1", StringComparison.OrdinalIgnoreCase)
           || value.Equals("TRUE", StringComparison.OrdinalIgnoreCase);

    /// <summary>QuickTask loader: one source, one super-admin-defined MAX_FILE_ID window.</summary>
    public Task<List<Estimation>> LoadTaskEstimationsAsync(
        EmsSource source, int maxFileId, DateTime cutoff, CancellationToken cancellationToken = default)
    {
        // The token is also passed to Task.Run, so a token cancelled before the task starts
        // cancels it without scanning.
        return Task.Run(() =>
        {
            var sourcePath = EmsPathAccess.Clean(source.ExportPath);
            if (string.IsNullOrWhiteSpace(sourcePath) || !Directory.Exists(sourcePath))
            {
                // Unlike the list loader, a missing folder is raised to the caller rather than
                // swallowed.
                throw new DirectoryNotFoundException(sourcePath);
            }

            // Zero-byte files are dropped before grouping, including ENV files, so an ENV still
            // being written is not listed here and has no cache to fall back on.
            var allFiles = new DirectoryInfo(sourcePath).GetFiles("*.*", SearchOption.TopDirectoryOnly)
                // Zero-byte files are skipped until they have been written.
                .Where(file => file.Length > 0)
                .ToList();
            // The file cap comes from the caller's maxFileId instead of the global load count used
            // by the list loader.
            var maxFiles = EmsLoadingPolicy.GetMaxFiles(maxFileId);
            var estimations = new List<Estimation>();
            // The cutoff is compared in UTC while the sort uses local time; both come from the
            // same write instant, so the newest-first order is the same.
            var primaries = allFiles.Where(file =>
                    file.Extension.Equals(".ENV", StringComparison.OrdinalIgnoreCase)
                    // The raw filesystem timestamp is only for retrieval. After selection,
                    // TaskGroupService stamps HostedTask.CreationDate with the legacy source-name parser.
                    && file.LastWriteTimeUtc > cutoff.ToUniversalTime())
                .OrderByDescending(file => file.LastWriteTime)
                .Take(maxFiles);

            foreach (var primary in primaries)
            {
                // Cancellation is checked once for each estimate, so a cancel takes effect between
                // files.
                cancellationToken.ThrowIfCancellationRequested();
                var prefix = GetEstimatePrefix(primary);
                var group = allFiles
                    .Where(file => EmsEstimateCleanup.IsEstimateFile(file.Name, prefix))
                    .ToList();
                // The default flag is kept here, so estimates with a blank ESTFILE_ID are dropped
                // from task results.
                var estimation = ProcessSingleEstimate(primary, group, source.Name);
                if (estimation != null)
                {
                    estimations.Add(estimation);
                }
            }

            return estimations;
        }, cancellationToken);
    }

    public Task<Estimation?> LoadEstimateFileAsync(
        EmsSource source, string envPath, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Path.GetFullPath resolves relative segments. With a source of C:\Ems, the path
            // C:\Ems\..\Other\A.ENV resolves to C:\Other\A.ENV and is rejected, and so is any file
            // in a subfolder such as C:\Ems\Sub.
            var sourcePath = Path.GetFullPath(EmsPathAccess.Clean(source.ExportPath));
            var fullEnvPath = Path.GetFullPath(envPath);
            // Only a file whose parent folder equals the source folder, ignoring case and a
            // trailing separator, passes.
            if (!string.Equals(Path.GetDirectoryName(fullEnvPath),
                    Path.TrimEndingDirectorySeparator(sourcePath),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Estimate file is outside its configured source directory.");
            }
            var file = new FileInfo(fullEnvPath);
            // A non-ENV, missing or zero-byte file returns null instead of throwing, so callers
            // can tell a rejected path from an absent estimate.
            if (!file.Extension.Equals(".ENV", StringComparison.OrdinalIgnoreCase)
                || !file.Exists || file.Length == 0)
            {
                return null;
            }

            var prefix = GetEstimatePrefix(file);
            // GetFiles with no arguments lists the top folder only, as the other loaders do.
            var group = new DirectoryInfo(sourcePath).GetFiles()
                .Where(candidate => EmsEstimateCleanup.IsEstimateFile(candidate.Name, prefix))
                .ToList();
            return ProcessSingleEstimate(file, group, source.Name, true);
        }, cancellationToken);
    }

    /// <summary>
    /// Reads one EMS estimate together with its AD2 and LIN files and maps it to the
    /// server snapshot DTO.
    /// </summary>
    public async Task<ScheduledEstimatePayload?> BuildScheduledPayloadAsync(
        Estimation estimation, CancellationToken cancellationToken = default)
    {
        // Awaited before the token is checked, and the token is not passed in, so the load cannot
        // be cancelled partway.
        var adjustment = await LoadLineItemsAsync(estimation);
        if (!string.IsNullOrWhiteSpace(adjustment.ErrorMessage))
        {
            // An empty LIN file stops the payload here, but a missing one does not.
            return null;
        }
        // Each non-blank value overwrites the estimation passed in. That object may be the same
        // instance held by the list cache, so the change outlasts this call.
        if (!string.IsNullOrWhiteSpace(adjustment.ShopName))
        {
            estimation.ShopName = adjustment.ShopName;
        }
        if (!string.IsNullOrWhiteSpace(adjustment.RoId))
        {
            estimation.RoId = adjustment.RoId;
        }
        if (!string.IsNullOrWhiteSpace(adjustment.EstimateId))
        {
            estimation.EstimateId = adjustment.EstimateId;
        }
        if (!string.IsNullOrWhiteSpace(adjustment.FileId))
        {
            estimation.FileId = adjustment.FileId;
        }
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(estimation.FileName))
        {
            return null;
        }

        var source = _globalState.GetEstimateSources()
            .FirstOrDefault(candidate => string.Equals(candidate.Name, estimation.Source, StringComparison.OrdinalIgnoreCase));
        // Unlike LoadAdjustment, this scan always uses the export folder, even for an adjusted
        // estimate, and uses the path uncleaned.
        if (source == null || string.IsNullOrWhiteSpace(source.ExportPath))
        {
            return null;
        }

        // Extra file scan for enriching line/ad2: read the files actually on disk.
        var prefix = Path.GetFileNameWithoutExtension(estimation.FileName);
        var group = new DirectoryInfo(source.ExportPath).GetFiles("*.*", SearchOption.TopDirectoryOnly)
            .Where(file => EmsEstimateCleanup.IsEstimateFile(file.Name, prefix))
            .ToList();
        // The LIN file must match the base name exactly, while the group itself comes from the
        // broader estimate-file test.
        var linFile = group.FirstOrDefault(file =>
            Path.GetFileNameWithoutExtension(file.Name).Equals(prefix, StringComparison.OrdinalIgnoreCase)
            && file.Extension.Equals(".LIN", StringComparison.OrdinalIgnoreCase));
        // The estimate's first AD2 is used.
        var ad2 = group.FirstOrDefault(file => file.Extension.Equals(".AD2", StringComparison.OrdinalIgnoreCase));
        var shopName = string.Empty;
        var shopAddress = string.Empty;
        var ad2Error = string.Empty;
        if (ad2 != null)
        {
            try
            {
                // This loop reads only the first AD2 found, while ReadAd2 can go on to further AD2
                // files; the two audits can therefore name different files.
                foreach (var record in DbfReader.ReadAllRecords(ad2.FullName))
                {
                    shopName = DbfReader.GetFieldValue(record, "RF_CO_NM");
                    shopAddress = DbfReader.GetFieldValue(record, "RF_ADDR1");
                    if (!string.IsNullOrWhiteSpace(shopName) || !string.IsNullOrWhiteSpace(shopAddress))
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ad2Error = ex.Message;
            }
        }
        // A missing LIN file gives an empty list of line records and parts.
        var lineItems = linFile == null
            ? new List<Dictionary<string, string>>()
            : DbfReader.ReadAllRecords(linFile.FullName);
        // Every LIN row goes into the full upload, duplicates included, and bad numbers become 0
        // instead of ending the loop as in LoadAdjustment.
        var lineRecords = lineItems.Select(BuildLineItemRecord).ToList();

        // The estimate-ENV timestamp, rounded to the nearest whole second, identifies
        // a rewrite of an existing FileName without trusting its changeable claim number.
        var estimateModifiedUtc = (estimation.FileDate ?? DateTime.Now).ToUniversalTime();
        // Adding half a second before truncating rounds to the nearest second. 10:15:30.600
        // becomes 10:15:31.100 and then 10:15:31, while 10:15:30.400 becomes 10:15:30.900 and then
        // 10:15:30.
        var roundedReceivedTime = estimateModifiedUtc.AddMilliseconds(500);
        // The value holds UTC time but is marked Unspecified.
        var receivedTime = new DateTime(
            roundedReceivedTime.Ticks - roundedReceivedTime.Ticks % TimeSpan.TicksPerSecond,
            DateTimeKind.Unspecified);

        // Parts list for the lookup screen: enrich estimate-built payload with LIN item rows.
        var seenLineNumbers = new HashSet<int>();
        // A missing LINE_NO parses to 0, so every row without one shares line number 0 and only
        // the first of them can appear.
        var partsItemList = lineItems
            .Select(record => new
            {
                LineNumber = Int(record, "LINE_NO"),
                Description = Text(record, "LINE_DESC"),
                PartsNumber = Text(record, "OEM_PARTNO"),
                AlternateNumber = Text(record, "ALT_PARTNO"),
                Type = Text(record, "PART_TYPE"),
                Price = (double)Decimal(record, "ACT_PRICE")
            })
            .Where(item => seenLineNumbers.Add(item.LineNumber)
                && !string.IsNullOrWhiteSpace(item.PartsNumber)
                && !item.PartsNumber.Trim().Equals("N.A.", StringComparison.OrdinalIgnoreCase)
                && !item.PartsNumber.Trim().Equals("AFTERMARKET NEW", StringComparison.OrdinalIgnoreCase))
            .Select(item =>
            {
                var partNumber = item.PartsNumber.Trim();
                var alternateNumber = item.AlternateNumber.Trim();
                return new PartsItemDto
                {
                    LineNumber = item.LineNumber,
                    Desc = CleanDescription(item.Description),
                    PartsNum = partNumber.Replace("\"", string.Empty),
                    AltPartsNum = partNumber.Equals(alternateNumber, StringComparison.OrdinalIgnoreCase)
                        || alternateNumber.Equals("N.A.", StringComparison.OrdinalIgnoreCase)
                        || alternateNumber.Equals("AFTERMARKET NEW", StringComparison.OrdinalIgnoreCase)
                        ? string.Empty
                        : alternateNumber.Replace("\"", string.Empty),
                    Type = item.Type,
                    Price = item.Price
                };
            })
            .ToList();

        // Queue/search snapshot of the estimate's vehicle and parts.
        var vehicle = new EmsVehicleDto
        {
            EmsDate = receivedTime, FileName = estimation.FileName,
            Year = estimation.Year.Trim(), Make = estimation.Make.Trim(), Model = estimation.Model.Trim(),
            Vin = estimation.Vin,
            Insurer = estimation.InsuranceCompany, ClaimNumber = estimation.ClaimNum,
            ShopName = estimation.ShopName, PartsItemList = partsItemList,
            FromTask = true
        };

        var fullUpload = new EmsInfo
        {
            FileId = estimation.FileId,
            Vin = estimation.Vin,
            Insurance = estimation.InsuranceCompany,
            ClaimNo = estimation.ClaimNum,
            ClaimCity = estimation.ClaimCity,
            ClaimCountry = estimation.ClaimCountry,
            LineItems = lineRecords,
            FileDate = receivedTime
        };

        return new ScheduledEstimatePayload
        {
            // Local cache/no-op identity: source + estimate identity is sufficient.
            CacheKey = Path.Combine(source.ExportPath, estimation.FileName),
            Vehicle = vehicle,
            FullUpload = fullUpload,
            Ad2Audit = new ClientAd2AuditDto
            {
                ClientId = _globalState.ClientId,
                Workstation = _globalState.Workstation,
                Estimate = estimation.FileName,
                Vin = estimation.Vin,
                Ad2FileName = ad2?.FullName ?? string.Empty,
                RfCoNm = shopName,
                RfAddr1 = shopAddress,
                Error = ad2Error
            }
        };
    }

    /// <summary>
    /// Builds the full upload row with lenient parsing: missing or bad numbers become 0 and missing
    /// optional columns become null, so no LIN row is ever rejected here.
    /// </summary>
    private static LineItemRecordDto BuildLineItemRecord(Dictionary<string, string> record)
    {
        return new LineItemRecordDto
        {
            LineNo = Int(record, "LINE_NO"),
            LineInd = OptionalText(record, "LINE_IND"),
            LineRef = Int(record, "LINE_REF"),
            TranCode = OptionalText(record, "TRAN_CODE"),
            DbRef = OptionalText(record, "DB_REF"),
            UnqSeq = Int(record, "UNQ_SEQ"),
            WhoPays = OptionalText(record, "WHO_PAYS"),
            LineDesc = Text(record, "LINE_DESC"),
            PartType = Text(record, "PART_TYPE"),
            GlassFlag = Bool(record, "GLASS_FLAG"),
            OemPartno = Text(record, "OEM_PARTNO"),
            ActPrice = Decimal(record, "ACT_PRICE"),
            PartQty = Int(record, "PART_QTY"),
            AltPartno = Text(record, "ALT_PARTNO"),
            ModLbrTy = OptionalText(record, "MOD_LBR_TY"),
            DbHrs = Decimal(record, "DB_HRS"),
            ModLbHrs = Decimal(record, "MOD_LB_HRS"),
            LbrOp = OptionalText(record, "LBR_OP")
        };
    }

    private static string Text(Dictionary<string, string> record, string key)
        => DbfReader.GetFieldValue(record, key);

    /// <summary>
    /// Returns null when the column is absent from the record, which tells the server the column
    /// was missing rather than blank.
    /// </summary>
    private static string? OptionalText(Dictionary<string, string> record, string key)
        => record.ContainsKey(key) ? Text(record, key) : null;

    private static int Int(Dictionary<string, string> record, string key)
        => DbfReader.ParseIntOrDefault(Text(record, key), 0);

    /// <summary>
    /// Text that does not parse gives 0m; "12.50" gives 12.50 and "abc" gives 0.
    /// </summary>
    private static decimal Decimal(Dictionary<string, string> record, string key)
        => decimal.TryParse(Text(record, key), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : 0m;

    private static bool Bool(Dictionary<string, string> record, string key)
    {
        var value = Text(record, key);
        // The match is exact and case-sensitive: "True" and "t" give false here, although
        // ParseJavaBoolean would accept "t".
        return value is "T" or "1" or "Y" or "true" or "TRUE";
    }

    internal static string CleanDescription(string? value)
    {
        // Trims, collapses whitespace runs to one space and removes double quotes. For example, '
        // FRONT  "BUMPER" cover ** ' becomes 'FRONT BUMPER cover **'.
        var normalized = Regex.Replace((value ?? string.Empty).Trim(), @"\s+", " ")
            .Replace("\"", string.Empty);
        // Trailing asterisks are removed and then any space left in front of them, so 'FRONT
        // BUMPER cover **' ends as 'FRONT BUMPER cover'; a null value gives an empty string.
        return normalized.TrimEnd('*').Trim();
    }

    /// <summary>
    /// Holds the group's newest UTC write time in ticks and the Estimation built from it; a tick
    /// mismatch is what sends an estimate back through parsing.
    /// </summary>
    private sealed record CachedEstimate(long LastModifiedUtcTicks, Estimation Estimation);
}
