/*
 * Holds the gateway's file-extension rules and in-memory tables of the sensitivity labels,
 * policies and protection templates that the AIP file manager reports, and copies those items into
 * the database. The constructor parses the extension settings once into lookup tables, which
 * GetSupportedFileType then reads. DownloadAipFileInformations runs three syncs in a fixed order.
 * Each sync fetches the remote items, matches them by GUID against rows loaded through the
 * repository, edits the changed rows and creates the new ones, then writes both sets back. Each
 * sync builds a new table and assigns it to its field; it never edits the old table in place.
 */
using AipGateway.AIP;
using AipGateway.API.Application.Configurations;
using AipGateway.AIP.Service.Services.Interfaces;
using AipGateway.API.Application.Services;
using AipGateway.API.Application.Utils;
using AipGateway.API.Domain.Entities;
using AipGateway.API.Repositories;
using AipGateway.API.Services.Interfaces;
using Microsoft.Extensions.Options;
using System.Collections;
using System.Diagnostics;
using static System.Net.WebRequestMethods;

namespace AipGateway.API.Services
{
    public class AipFileService : IAipFileService
    {
        /// <summary>
        /// Exposed read-only so that ApiAipService can query the manager directly, without going
        /// through the cached tables.
        /// </summary>
        private readonly AipGateway.AIP.AipFileManager _aipFileManager;
        public AipGateway.AIP.AipFileManager aipFileManager => _aipFileManager;

        private readonly ILogger<AipFileService> _log;
        private readonly IAipDbRepository _repo;
        private readonly AipSettings _aipSetting;
        public AipSettings aipSetting => _aipSetting;

        /* 
         * Aip Informations
         */
        private Hashtable _aipLabelMap = new Hashtable();
        /// <summary>
        /// Like the label table above, this table and the next one map a remote Id to the remote
        /// object. Each is filled by one Download method and replaced only after that method has
        /// fetched and matched a full list.
        /// </summary>
        private Hashtable _aipPolicyMap = new Hashtable();
        private Hashtable _aipProtectionMap = new Hashtable();
        /// <summary>
        /// Maps each supported extension, with its leading dot, to itself. GetSupportedFileType
        /// uses it as a membership test.
        /// </summary>
        private Hashtable _supportedFileExtMap = new Hashtable();
        private Hashtable _labelFileExtMap = new Hashtable();
        private Hashtable _deleteLabelFileExtMap = new Hashtable();
        /// <summary>
        /// Maps a plain extension to the extension it becomes once protected. A plain supported
        /// extension maps to itself.
        /// </summary>
        private Hashtable _protectFileExtMap = new Hashtable();
        /// <summary>
        /// Maps in the reverse direction of the protect table: from a protected extension back to
        /// the plain one.
        /// </summary>
        private Hashtable _deleteProtectFileExtMap = new Hashtable();

        public AipFileService(ILogger<AipFileService> log, IAipDbRepository repo,
            AipGateway.AIP.AipFileManager aipFileManager,
            AipSettings aipSetting)
        {
            _log = log;
            _repo = repo;
            _aipSetting = aipSetting;

            _aipFileManager = aipFileManager;

            // Parsing runs in the constructor, so the tables are filled before any lookup. If
            // either setting string is null, Split throws and construction fails.
            Initialize();
        }

        private void Initialize()
        {
            // Both settings are ';'-separated lists. Keys must include the dot and be lower case,
            // because GetSupportedFileType lowercases the extension that Path.GetExtension
            // returns, and a Hashtable compares keys case-sensitively by default.
            string supportedFileExt = _aipSetting.SupportedFileExt;
            string protectedFileExt = _aipSetting.ProtectedFileExt;

            // 단순 매치 (확장자)
            string[] paths = supportedFileExt.Split(';');
            foreach (string path in paths)
            {
                string ext = path.Trim();
                // Skips the empty pieces that a trailing or doubled ';' produces, so "" never
                // becomes a key.
                if (ext == "")
                    continue;

                // A plain extension keeps its name in every table. For example, ".docx" maps to
                // ".docx" in all five.
                _supportedFileExtMap[ext] = ext;
                _labelFileExtMap[ext] = ext;
                _deleteLabelFileExtMap[ext] = ext;
                _protectFileExtMap[ext] = ext;
                _deleteProtectFileExtMap[ext] = ext;
            }

            // 확장자 변경 (확장자-확장자)
            paths = protectedFileExt.Split(';');
            foreach (string path in paths)
            {
                if (path.Trim() == "")
                    continue;

                // Each entry has the form "plain-protected". Entries that split into anything
                // other than two parts are ignored silently, for example ".a" or ".a-.b-.c".
                string[] paths2 = path.Split('-');
                if (paths2.Length == 2)
                {
                    string ext1 = paths2[0].Trim();
                    string ext2 = paths2[1].Trim();

                    // Both sides of the pair become supported, labelable and delabelable, each
                    // mapping to itself. The remove-then-set sequences leave the same result that
                    // a plain assignment would.
                    if (_supportedFileExtMap.Contains(ext1))
                        _supportedFileExtMap.Remove(ext1);
                    _supportedFileExtMap[ext1] = ext1;
                    
                    if (_supportedFileExtMap.Contains(ext2))
                        _supportedFileExtMap.Remove(ext2);
                    _supportedFileExtMap[ext2] = ext2;

                    if (_labelFileExtMap.Contains(ext1))
                        _labelFileExtMap.Remove(ext1);
                    _labelFileExtMap[ext1] = ext1;
                    
                    if (_labelFileExtMap.Contains(ext2))
                        _labelFileExtMap.Remove(ext2);
                    _labelFileExtMap[ext2] = ext2;
                    
                    if (_deleteLabelFileExtMap.Contains(ext1))
                        _deleteLabelFileExtMap.Remove(ext1);
                    _deleteLabelFileExtMap[ext1] = ext1;
                    
                    if (_deleteLabelFileExtMap.Contains(ext2))
                        _deleteLabelFileExtMap.Remove(ext2);
                    _deleteLabelFileExtMap[ext2] = ext2;

                    if (_protectFileExtMap.Contains(ext1))
                        _protectFileExtMap.Remove(ext1);
                    // Only the protect and unprotect tables hold the pairing. For ".a-.b", protect
                    // maps ".a" to ".b" and unprotect maps ".b" to ".a". A later pair with the
                    // same extension overwrites an earlier one.
                    _protectFileExtMap[ext1] = ext2;

                    if (_deleteProtectFileExtMap.Contains(ext2))
                        _deleteProtectFileExtMap.Remove(ext2);
                    _deleteProtectFileExtMap[ext2] = ext1;

                }
            }
        }



        public string GetDispFileName(string dispFileName, string outputFileName)
        {
            // Keeps the base name the user sees but takes the extension of the produced file. For
            // example, "report.docx" with "f1.pdf" gives "report.pdf".
            return Path.GetFileNameWithoutExtension(dispFileName) + Path.GetExtension(outputFileName);
        }

        public string GetRequestFileName(string realFileName)
        {
            // This is plain string concatenation, so SourceFileDir needs its trailing separator
            // for the result to be a path inside that directory. The same applies to TargetFileDir
            // below.
            return _aipSetting.SourceFileDir + realFileName;
        }

        public string GetActualFileName(string fileName)
        {
            return _aipSetting.TargetFileDir + fileName;
        }

        public string? GetSupportedFileType(string fileName)
        {
            // Returns the mapped extension, or null when the file has no extension or its
            // extension was not configured, because the Hashtable indexer yields null for a
            // missing key.
            string ext = Path.GetExtension(fileName).ToLower();
            return _supportedFileExtMap[ext] as string;
        }

        public AipSettings GetAipSettings()
        {
            return _aipSetting;
        }

        /// <summary>
        /// The three steps run in sequence, and each one catches its own exceptions, so a failure
        /// in one does not stop the others. The result is the total size of the three tables. If a
        /// step fails before its assignment, its table keeps the previous contents and that count
        /// is added again.
        /// </summary>
        public int DownloadAipFileInformations()
        {
            DownloadAipFileLabels();
            DownloadAipFilePolicies();
            DownloadAipFileProtections();

            return _aipLabelMap.Count + _aipPolicyMap.Count + _aipProtectionMap.Count;
        }

        /// <summary>
        /// Syncs sensitivity labels into TbAipLabel rows. Rows that exist only in the database are
        /// left as they are, because nothing here deletes or disables them.
        /// </summary>
        private void DownloadAipFileLabels()
        {
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                _log.LogInformation("*** AipFileService.DownloadAipFileLabels: Start.");

                Hashtable hashs = new Hashtable();
                List<TbAipLabel> insert = new List<TbAipLabel>();
                List<TbAipLabel> update = new List<TbAipLabel>();

                Hashtable dbHashs = new Hashtable();


                List<AipLabel>? remotes = _aipFileManager.SensitivityLabels();
                _log.LogInformation("AipFileService.DownloadAipFileLabels.SensitivityLabels(): {0} EA.", remotes?.Count);
                // A null list from the manager ends the sync early. The previous table and the
                // database stay unchanged.
                if (remotes == null)
                    return;

                // .Result blocks on the repository call. A failure surfaces as an
                // AggregateException, which the catch below logs.
                List<TbAipLabel>? locals = _repo.LoadAipLabels().Result;
                if (locals != null)
                {
                    foreach (var item in locals)
                    {
                        // Add throws on a duplicate or null LabelGuid. That aborts the whole sync,
                        // and neither the table nor the database is updated.
                        dbHashs.Add(item.LabelGuid, item);
                    }
                }

                foreach (AipLabel item in remotes)
                {
                    // A duplicate remote Id also throws here and aborts the sync in the same way.
                    hashs.Add(item.Id, item);

                    if (dbHashs.ContainsKey(item.Id))
                    {
                        TbAipLabel label = dbHashs[item.Id] as TbAipLabel;
                        if (label != null)
                        {
                            // The loaded row is edited in place and queued for update only when
                            // CompareHelp reports a difference. Only the name and the description
                            // are copied from the remote item.
                            if (CompareHelp.IsChanged(label, item))
                            {
                                _log.LogInformation("변경된 레벨 데이터: {0}", item.Id);

                                label.LabelName = item.Name;
                                label.LabelDesc = item.Description;

                                update.Add(label);
                            }
                            else
                            {
                                _log.LogInformation("동일한 레벨 데이터: {0}", item.Id);
                            }
                        }
                        else
                        {
                            _log.LogInformation("Not Found Label In Map: {0}", item.Id);
                        }
                    }
                    else
                    {

                        _log.LogInformation("새로운 레벨 데이터: {0}", item.Id);

                        // A new row starts active (UseYn true) with the local creation time and no
                        // deletion time.
                        TbAipLabel label = new TbAipLabel
                        {
                            LabelGuid = item.Id,
                            LabelName = item.Name,
                            LabelDesc = item.Description,
                            CreatedAt = DateTime.Now,
                            DeletedAt = null,
                            UseYn = true,
                        };
                        insert.Add(label);
                    }
                }

                // The table is swapped in before the database writes. If those writes fail, the
                // memory already holds the new list while the database does not.
                _aipLabelMap = hashs;

                _log.LogInformation("AipFileService.DownloadAipFileLabels: UPDATE {0}, NEW {1}.", update.Count, insert.Count);

                // Updates are written before inserts. Each logged pair shows the planned count
                // against the affected row count that the repository returned.
                int rowUpdate = _repo.UpdateAipLabels(update).Result;
                int rowInsert = _repo.InsertAipLabels(insert).Result;

                sw.Stop();
                _log.LogInformation("*** AipFileService.DownloadAipFileLabels: ..End. {0} ms. UPDATE {1}/{2}, NEW {3}/{4}.", sw.ElapsedMilliseconds, update.Count, rowUpdate, insert.Count, rowInsert);
            }
            catch (Exception ex)
            {
                // Errors are only logged and never propagated, so callers cannot tell a failed
                // sync from an empty one.
                _log.LogError($"*** AipFileService.DownloadAipFileLabels: {ex}");
            }
        }

        /// <summary>
        /// Uses the same matching as the label sync, but the source is ListSensitivityLabels, the
        /// rows are TbAipPolicy keyed by PolicyGuid, and the result fills _aipPolicyMap.
        /// </summary>
        private void DownloadAipFilePolicies()
        {
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                _log.LogInformation("*** AipFileService.DownloadAipFilePolicies: Start.");

                Hashtable hashs = new Hashtable();
                List<TbAipPolicy> insert = new List<TbAipPolicy>();
                List<TbAipPolicy> update = new List<TbAipPolicy>();

                Hashtable dbHashs = new Hashtable();


                List<AipLabel>? remotes = _aipFileManager.ListSensitivityLabels();
                _log.LogInformation("AipFileService.DownloadAipFilePolicies.ListSensitivityLabels(): {0} EA.", remotes?.Count);
                if (remotes == null)
                    return;

                List<TbAipPolicy>? locals = _repo.LoadAipPolicies().Result;
                if (locals != null)
                {
                    foreach (var item in locals)
                    {
                        // A duplicate or null PolicyGuid throws here and abandons this sync only.
                        dbHashs.Add(item.PolicyGuid, item);
                    }
                }

                foreach (AipLabel item in remotes)
                {
                    hashs.Add(item.Id, item);

                    if (dbHashs.ContainsKey(item.Id))
                    {
                        TbAipPolicy policy = dbHashs[item.Id] as TbAipPolicy;
                        if (policy != null)
                        {
                            if (CompareHelp.IsChanged(policy, item))
                            {
                                _log.LogInformation("변경된 정책 데이터: {0}", item.Id);

                                policy.PolicyName = item.Name;
                                policy.PolicyDesc = item.Description;

                                update.Add(policy);
                            }
                            else
                            {
                                _log.LogInformation("동일한 정책 데이터: {0}", item.Id);
                            }
                        }
                        else
                        {
                            _log.LogInformation("Not Found Policy In Map: {0}", item.Id);
                        }
                    }
                    else
                    {

                        _log.LogInformation("새로운 정책 데이터: {0}", item.Id);

                        TbAipPolicy policy = new TbAipPolicy
                        {
                            PolicyGuid = item.Id,
                            PolicyName = item.Name,
                            PolicyDesc = item.Description,
                            CreatedAt = DateTime.Now,
                            DeletedAt = null,
                            UseYn = true,
                        };
                        insert.Add(policy);
                    }
                }

                // This is replaced before the policy writes below, as in the label sync.
                _aipPolicyMap = hashs;

                _log.LogInformation("AipFileService.DownloadAipFilePolicies: UPDATE {0}, NEW {1}.", update.Count, insert.Count);

                int rowUpdate = _repo.UpdateAipPolicies(update).Result;
                int rowInsert = _repo.InsertAipPolicies(insert).Result;

                sw.Stop();
                _log.LogInformation("*** AipFileService.DownloadAipFilePolicies: ..End. {0} ms. UPDATE {1}/{2}, NEW {3}/{4}.", sw.ElapsedMilliseconds, update.Count, rowUpdate, insert.Count, rowInsert);
            }
            catch (Exception ex)
            {
                _log.LogError($"*** AipFileService.DownloadAipFilePolicies: {ex}");
            }
        }


        /// <summary>
        /// Uses the same matching again, this time with the protection templates from GetTemplates
        /// and TbAipProtection rows keyed by ProtectionGuid, loaded and stored through the
        /// repository's template methods.
        /// </summary>
        private void DownloadAipFileProtections()
        {
            try
            {
                Stopwatch sw = Stopwatch.StartNew();
                _log.LogInformation("*** AipFileService.DownloadAipFileProtections: Start.");

                Hashtable hashs = new Hashtable();
                List<TbAipProtection> insert = new List<TbAipProtection>();
                List<TbAipProtection> update = new List<TbAipProtection>();

                Hashtable dbHashs = new Hashtable();


                List<AipTemplate>? remotes = _aipFileManager.GetTemplates();
                _log.LogInformation("AipFileService.DownloadAipFileProtections.GetTemplates(): {0} EA.", remotes?.Count);
                if (remotes == null)
                    return;

                List<TbAipProtection>? locals = _repo.LoadAipTemplates().Result;
                if (locals != null)
                {
                    foreach (var item in locals)
                    {
                        // A duplicate or null ProtectionGuid throws here and abandons this sync
                        // only.
                        dbHashs.Add(item.ProtectionGuid, item);
                    }
                }

                foreach (AipTemplate item in remotes)
                {
                    hashs.Add(item.Id, item);

                    if (dbHashs.ContainsKey(item.Id))
                    {
                        TbAipProtection protection = dbHashs[item.Id] as TbAipProtection;
                        if (protection != null)
                        {
                            if (CompareHelp.IsChanged(protection, item))
                            {
                                _log.LogInformation("변경된 보호 데이터: {0}", item.Id);

                                protection.ProtectionName = item.Name;
                                protection.ProtectionDesc = item.Description;

                                update.Add(protection);
                            }
                            else
                            {
                                _log.LogInformation("동일한 보호 데이터: {0}", item.Id);
                            }
                        }
                        else
                        {
                            _log.LogInformation("Not Found Policy In Map: {0}", item.Id);
                        }
                    }
                    else
                    {

                        _log.LogInformation("새로운 보호 데이터: {0}", item.Id);

                        TbAipProtection protection = new TbAipProtection
                        {
                            ProtectionGuid = item.Id,
                            ProtectionName = item.Name,
                            ProtectionDesc = item.Description,
                            CreatedAt = DateTime.Now,
                            DeletedAt = null,
                            UseYn = true,
                        };
                        insert.Add(protection);
                    }
                }

                // This is replaced before the template writes below, as in the other two syncs.
                _aipProtectionMap = hashs;

                _log.LogInformation("AipFileService.DownloadAipFileProtections: UPDATE {0}, NEW {1}.", update.Count, insert.Count);

                int rowUpdate = _repo.UpdateAipTemplates(update).Result;
                int rowInsert = _repo.InsertAipTemplates(insert).Result;

                sw.Stop();
                _log.LogInformation("*** AipFileService.DownloadAipFileProtections: ..End. {0} ms. UPDATE {1}/{2}, NEW {3}/{4}.", sw.ElapsedMilliseconds, update.Count, rowUpdate, insert.Count, rowInsert);
            }
            catch (Exception ex)
            {
                _log.LogError($"*** AipFileService.DownloadAipFileProtections: {ex}");
            }
        }
    }
}
