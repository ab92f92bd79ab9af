/*
 * Loads gateway settings and lookup data from the database and the AIP file manager into
 * process-wide state. Configuration rows go into one AipSettings object: first the shared rows
 * with server id 0, then the rows for this server, while local app settings supply names and
 * paths. Labels, policies and protection templates fetched through GlobalService.aipFileManager
 * are published as Hashtables on GlobalService, and their tables are brought in line by updating
 * changed rows and inserting new ones. Linked API keys and decrypt keys are grouped by key value,
 * each with a map by server IP, and are also published on GlobalService.
 */
using AipGateway.API.Application.Configurations;
using AipGateway.API.Application.Interfaces.Services;
using AipGateway.API.Infrastructure.Persistence;
using AipGateway.API.Domain.Entities;
using AipGateway.API.Application.Utils;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace AipGateway.API.Services
{
    /// <summary>
    /// Holds one DbContext and one AipSettings for its lifetime. Every Load method writes into that
    /// same settings object or into GlobalService fields, so calling a method again replaces the
    /// published maps rather than adding to them.
    /// </summary>
    public class AipFileApiService : IAipFileApiService
    {
        private readonly ILogger<AipFileApiService> _log;
        private readonly AipSettings _aipSetting;
        private readonly ApplicationDbContext _dbContext;
        /// <summary>
        /// Set once in the constructor. LoadConfig uses it to pick the rows that belong to this
        /// server.
        /// </summary>
        private Int32 _ServerId;
        public AipFileApiService(
            ILogger<AipFileApiService> log, 
            IConfiguration configuration, 
            ApplicationDbContext dbContext)
        {
            _log = log;
            _dbContext = dbContext;
            // Each service instance gets its own AipSettings, which the Load methods fill through
            // SetValue.
            _aipSetting = new AipSettings();
            // A missing or non-numeric Id falls back to 1: "7" gives 7, while "" or "abc" gives 1.
            // The value "0" parses, and then the second query in LoadConfig selects the same
            // shared rows as the first.
            if (!Int32.TryParse(configuration["Id"], out _ServerId))
            {
                _ServerId = 1;
            }
        }

        public Int32 GetServerId()
        {
            return _ServerId;
        }

        public void LoadConfig()
        {
            // Shared rows are applied first. AipServerId 0 marks the settings common to every
            // server.
            List<TbAipConfig>? aipConfigList = _dbContext.AipConfigs
                .Where(p => p.AipServerId == 0)
                .ToList();

            foreach (TbAipConfig TB_CONFIG in aipConfigList)
            {
                // Only the id and key are logged; values may hold credentials.
                _log.LogInformation("{0}, {1}", TB_CONFIG.Id, TB_CONFIG.ConfigKey);
                // Key and value are passed with the null-forgiving operator, so a null column
                // value reaches SetValue as null.
                _aipSetting.SetValue(TB_CONFIG.ConfigKey!, TB_CONFIG.ConfigValue!);
            }

            // Rows for this server are applied after the shared ones. For a key present in both
            // sets, the server-specific value is the last one passed to SetValue.
            List<TbAipConfig>? aipConfigLocalList = _dbContext.AipConfigs
                .Where(p => p.AipServerId == _ServerId)
                .ToList();

            foreach (TbAipConfig TB_CONFIG in aipConfigLocalList)
            {
                _log.LogInformation("{0}, {1}", TB_CONFIG.Id, TB_CONFIG.ConfigKey);
                _aipSetting.SetValue(TB_CONFIG.ConfigKey!, TB_CONFIG.ConfigValue!);
            }
        }

        public void LoadLocalConfig(IConfiguration configuration) 
        {
            // Each missing key takes the literal default shown. If LoadConfig runs afterwards and
            // its rows use the same keys, those rows are passed to SetValue later than these.
            String appName = configuration["Name"] ?? "AIP Gateway API";
            String appVersion = configuration["Version"] ?? "1.0.0";
            String mipData = configuration["MipDataPath"] ?? @"App_Data\mip_data";
            String sourcePath = configuration["SourceFilePath"] ?? @"c:\Data\Source\";
            String targetPath = configuration["TargetFilePath"] ?? @"c:\Data\Target\";

            _aipSetting.SetValue("AppName", appName);
            _aipSetting.SetValue("AppVersion", appVersion);
            _aipSetting.SetValue("MipData", mipData);
            _aipSetting.SetValue("SourceFileDir", sourcePath);
            _aipSetting.SetValue("TargetFileDir", targetPath);
        }

        public AipSettings GetAipSettings()
        {
            return _aipSetting;
        }

        /// <summary>
        /// DB 에 Label 정보 갱신 수행
        /// </summary>
        private void DownloadAipFileLabels()
        {
            try
            {
                _log.LogInformation("AipFileApiService.DownloadAipFileLabels: Start.");

                // labelMap becomes the new GlobalService.aipLabelMap, keyed by SDK label id.
                // dbLabelMap indexes the existing TB_AIP_LABEL rows by LabelGuid, so each SDK
                // label is matched with a single lookup.
                Hashtable labelMap = new Hashtable();
                List<TbAipLabel> newLabelList = new List<TbAipLabel>();
                List<TbAipLabel> changedLabelList = new List<TbAipLabel>();
                Hashtable dbLabelMap = new Hashtable();            

                var labelList = GlobalService.aipFileManager.SensitivityLabels();
                _log.LogInformation("AipFileApiService.DownloadAipFileLabels.SensitivityLabels(): {0} EA.", labelList?.Count);

                // A null list returns before the map is published, so GlobalService.aipLabelMap
                // keeps its previous contents. An empty list instead publishes an empty map and
                // writes nothing.
                if (labelList == null)
                {
                    return;
                }

                // The query has no WHERE clause, so it also reads rows with UseYn false or a
                // DeletedAt value. A label that was soft-deleted is therefore matched and updated,
                // not inserted again.
                var tabLabels = _dbContext.SqlQuery<TbAipLabel>
                    ($"SELECT t.{nameof(TbAipLabel.LabelId)}, t.{nameof(TbAipLabel.CreatedAt)}, t.{nameof(TbAipLabel.DeletedAt)}, t.{nameof(TbAipLabel.LabelDesc)}, t.{nameof(TbAipLabel.LabelGuid)}, t.{nameof(TbAipLabel.LabelName)}, t.{nameof(TbAipLabel.UseYn)} FROM TB_AIP_LABEL AS t;").ToList();
                if (null != tabLabels)
                {
                    foreach (TbAipLabel tb_label in tabLabels)
                    {
                        // Hashtable.Add throws on a duplicate or null key. Two rows with the same
                        // LabelGuid end the method with an exception before the map is published,
                        // and because nothing is caught the exception reaches the caller.
                        dbLabelMap.Add(tb_label.LabelGuid!, tb_label);
                    }
                }

                foreach (var aipLabel in labelList)
                {
                    // The same rule holds for the SDK list: a repeated or null label id throws
                    // here, after the DB map is built and before anything is written.
                    labelMap.Add(aipLabel.Id!, aipLabel);
                    if (dbLabelMap.ContainsKey(aipLabel.Id!))
                    {
                        TbAipLabel tb_label = dbLabelMap[aipLabel.Id!] as TbAipLabel;
                        if (tb_label != null)
                        {
                            // When CompareHelp.IsChanged reports a difference, the name and
                            // description are copied from the SDK label onto the row object, and
                            // the row is queued for UPDATE. UseYn and DeletedAt keep their stored
                            // values.
                            if (CompareHelp.IsChanged(tb_label, aipLabel))
                            {
                                _log.LogInformation("변경된 레벨 데이터: {0}", aipLabel.Id);
                                tb_label.LabelName = aipLabel.Name;
                                tb_label.LabelDesc = aipLabel.Description;
                                changedLabelList.Add(tb_label);
                            }
                            else
                            {
                                _log.LogInformation("동일한 레벨 데이터: {0}", aipLabel.Id);
                            }
                        }
                        else
                        {
                            _log.LogInformation("Not Found Label In Map: {0}", aipLabel.Id);
                        }
                    }
                    else
                    {
                        // A GUID with no DB row is queued for INSERT. Rows that are in the table
                        // but missing from the SDK list are neither deleted nor flagged.
                        _log.LogInformation("새로운 레벨 데이터: {0}", aipLabel.Id);
                        TbAipLabel tb_label = new TbAipLabel()
                        {
                            LabelGuid = aipLabel.Id,
                            LabelName = aipLabel.Name,
                            LabelDesc = aipLabel.Description,
                            CreatedAt = DateTime.Now,
                            DeletedAt = null,
                            UseYn = true,
                        };
                        newLabelList.Add( tb_label );
                    }
                }

                // The map is published before any write. If an UPDATE or INSERT throws,
                // GlobalService already holds the SDK labels while the table may be only partly
                // updated.
                GlobalService.aipLabelMap = labelMap;

                _log.LogInformation("AipFileApiService.DownloadAipFileLabels: UPDATE {0}, NEW {1}.", changedLabelList.Count, newLabelList.Count);

                int updateCount = 0;
                foreach (TbAipLabel tb_label in changedLabelList)
                {
                    // Only the name and description are written, matched on LabelId, which the
                    // SELECT above read into the row object.
                    FormattableString query =
                           $"UPDATE TB_AIP_LABEL SET " +
                           $"{nameof(TbAipLabel.LabelDesc)} = {tb_label.LabelDesc}, " +
                           $"{nameof(TbAipLabel.LabelName)} = {tb_label.LabelName} " +
                           $"WHERE {nameof(TbAipLabel.LabelId)} = {tb_label.LabelId};";
                    // ExecuteSql returns the number of affected rows. The sum is logged against
                    // the queued count, so 3/3 means every UPDATE hit a row and 3/2 means one
                    // WHERE matched nothing.
                    updateCount += _dbContext.ExecuteSql(query);
                }

                int insertCount = 0;
                foreach (TbAipLabel tb_label in newLabelList)
                {
                    // The INSERT lists only the GUID, name, description and UseYn = 1. The
                    // CreatedAt and DeletedAt values set on the object are not part of this
                    // statement.
                    FormattableString query =
                           $"INSERT INTO TB_AIP_LABEL({nameof(TbAipLabel.LabelGuid)}, {nameof(TbAipLabel.LabelName)}, {nameof(TbAipLabel.LabelDesc)}, {nameof(TbAipLabel.UseYn)}) " +
                           $"VALUES({tb_label.LabelGuid}, {tb_label.LabelName}, {tb_label.LabelDesc}, 1);";
                    insertCount += _dbContext.ExecuteSql(query);
                }
                _log.LogInformation("AipFileApiService.DownloadAipFileLabels: ..END. UPDATE {0}/{1}, NEW {2}/{3}.", changedLabelList.Count, updateCount, newLabelList.Count, insertCount);
            }
            finally
            {
            }
        }

        /// <summary>
        /// DB 에 Policy(Information) 정보 갱신 수행
        /// </summary>
        private void DownloadAipFilePolicies()
        {
            try
            {
                _log.LogInformation("AipFileApiService.DownloadAipFilePolicies: Start.");

                Hashtable policyMap = new Hashtable();
                List<TbAipPolicy> newPolicyList = new List<TbAipPolicy>();
                List<TbAipPolicy> changedPolicyList = new List<TbAipPolicy>();
                Hashtable dbPolicyMap = new Hashtable();

                // Same flow as DownloadAipFileLabels, keyed by policy GUID against TB_AIP_POLICY.
                // The source here is ListSensitivityLabels, not SensitivityLabels.
                var policyList = GlobalService.aipFileManager.ListSensitivityLabels();
                _log.LogInformation("AipFileApiService.DownloadAipFilePolicies.ListSensitivityLabels(): {0} EA.", policyList?.Count);

                // A null list returns before anything is published, so GlobalService.aipPolicyMap
                // keeps its previous contents. An empty list publishes an empty map and writes
                // nothing.
                if (policyList == null)
                {
                    return;
                }

                // Every row is read, soft-deleted ones included, so a policy whose GUID is already
                // stored is updated rather than inserted.
                var tabPolicies = _dbContext.SqlQuery<TbAipPolicy>
                    ($"SELECT t.{nameof(TbAipPolicy.PolicyId)}, t.{nameof(TbAipPolicy.CreatedAt)}, t.{nameof(TbAipPolicy.DeletedAt)}, t.{nameof(TbAipPolicy.PolicyDesc)}, t.{nameof(TbAipPolicy.PolicyGuid)}, t.{nameof(TbAipPolicy.PolicyName)}, t.{nameof(TbAipPolicy.UseYn)} FROM TB_AIP_POLICY AS t;").ToList();
                if (null != tabPolicies)
                {
                    foreach (TbAipPolicy tb_policy in tabPolicies)
                    {
                        // A duplicate or null PolicyGuid makes Add throw. The method then ends
                        // before the policy map is published.
                        dbPolicyMap.Add(tb_policy.PolicyGuid!, tb_policy);
                    }
                }

                foreach (var aipPolicy in policyList)
                {
                    // A repeated or null policy id from the SDK also throws at this point, before
                    // any table write.
                    policyMap.Add(aipPolicy.Id!, aipPolicy);
                    if (dbPolicyMap.ContainsKey(aipPolicy.Id!))
                    {
                        TbAipPolicy tb_policy = dbPolicyMap[aipPolicy.Id!] as TbAipPolicy;
                        if (tb_policy != null)
                        {
                            // A matched policy is queued only when IsChanged reports a difference.
                            // Its name and description are then taken from the SDK object.
                            if (CompareHelp.IsChanged(tb_policy, aipPolicy))
                            {
                                _log.LogInformation("변경된 정책 데이터: {0}", aipPolicy.Id);
                                tb_policy.PolicyName = aipPolicy.Name;
                                tb_policy.PolicyDesc = aipPolicy.Description;
                                changedPolicyList.Add(tb_policy);
                            }
                            else
                            {
                                _log.LogInformation("동일한 정책 데이터: {0}", aipPolicy.Id);
                            }
                        }
                        else
                        {
                            _log.LogInformation("Not Found Policy In Map: {0}", aipPolicy.Id);
                        }
                    }
                    else
                    {
                        _log.LogInformation("새로운 정책 데이터: {0}", aipPolicy.Id);
                        TbAipPolicy tb_policy = new TbAipPolicy()
                        {
                            PolicyGuid = aipPolicy.Id,
                            PolicyName = aipPolicy.Name,
                            PolicyDesc = aipPolicy.Description,
                            CreatedAt = DateTime.Now,
                            DeletedAt = null,
                            UseYn = true,
                        };
                        newPolicyList.Add(tb_policy);
                    }
                }

                // The policy map is published before the writes below, so a failing statement
                // leaves the map updated and the table partly synced.
                GlobalService.aipPolicyMap = policyMap;

                _log.LogInformation("AipFileApiService.DownloadAipFilePolicies: UPDATE {0}, NEW {1}.", changedPolicyList.Count, newPolicyList.Count);

                int updateCount = 0;
                foreach (TbAipPolicy tb_policy in changedPolicyList)
                {
                    FormattableString query =
                           $"UPDATE TB_AIP_POLICY SET " +
                           $"{nameof(TbAipPolicy.PolicyDesc)} = {tb_policy.PolicyDesc}, " +
                           $"{nameof(TbAipPolicy.PolicyName)} = {tb_policy.PolicyName} " +
                           $"WHERE {nameof(TbAipPolicy.PolicyId)} = {tb_policy.PolicyId};";
                    // The count of affected rows is compared with the queued count in the END log
                    // line, as for labels.
                    updateCount += _dbContext.ExecuteSql(query);
                }

                int insertCount = 0;
                foreach (TbAipPolicy tb_policy in newPolicyList)
                {
                    FormattableString query =
                           $"INSERT INTO TB_AIP_POLICY({nameof(TbAipPolicy.PolicyGuid)}, {nameof(TbAipPolicy.PolicyName)}, {nameof(TbAipPolicy.PolicyDesc)}, {nameof(TbAipPolicy.UseYn)}) " +
                           $"VALUES({tb_policy.PolicyGuid}, {tb_policy.PolicyName}, {tb_policy.PolicyDesc}, 1);";
                    // UseYn is written as 1. CreatedAt on the new object is not included in the
                    // column list.
                    insertCount += _dbContext.ExecuteSql(query);
                }
                _log.LogInformation("AipFileApiService.DownloadAipFilePolicies: ..END. UPDATE {0}/{1}, NEW {2}/{3}.", changedPolicyList.Count, updateCount, newPolicyList.Count, insertCount);
            }
            finally
            {
            }
        }

        /// <summary>
        /// DB 에 Protection(Template) 정보 갱신 수행
        /// </summary>
        private void DownloadAipFileProtections()
        {
            try
            {
                _log.LogInformation("AipFileApiService.DownloadAipFileProtections: Start.");

                Hashtable protectionMap = new Hashtable();
                List<TbAipProtection> newProtectionList = new List<TbAipProtection>();
                List<TbAipProtection> changedProtectionList = new List<TbAipProtection>();
                Hashtable dbProtectionMap = new Hashtable();

                // Same flow again, fed by GetTemplates and reconciled with TB_AIP_PROTECTION by
                // ProtectionGuid.
                var protectionList = GlobalService.aipFileManager.GetTemplates();
                _log.LogInformation("AipFileApiService.DownloadAipFileProtections.GetTemplates(): {0} EA.", protectionList?.Count);

                // A null result leaves GlobalService.aipProtectionMap and the table unchanged. An
                // empty list publishes an empty map.
                if (protectionList == null)
                {
                    return;
                }

                // No filter is applied, so every stored template, active or not, takes part in the
                // GUID match.
                var tabProtections = _dbContext.SqlQuery<TbAipProtection>
                    ($"SELECT t.{nameof(TbAipProtection.ProtectionId)}, t.{nameof(TbAipProtection.CreatedAt)}, t.{nameof(TbAipProtection.DeletedAt)}, t.{nameof(TbAipProtection.ProtectionDesc)}, t.{nameof(TbAipProtection.ProtectionGuid)}, t.{nameof(TbAipProtection.ProtectionName)}, t.{nameof(TbAipProtection.UseYn)} FROM TB_AIP_PROTECTION AS t;").ToList();
                if (null != tabProtections)
                {
                    foreach (TbAipProtection tb_protect in tabProtections)
                    {
                        // A duplicate or null ProtectionGuid throws here, before the protection
                        // map is replaced.
                        dbProtectionMap.Add(tb_protect.ProtectionGuid!, tb_protect);
                    }
                }

                foreach (var aipProtection in protectionList)
                {
                    protectionMap.Add(aipProtection.Id!, aipProtection);
                    if (dbProtectionMap.ContainsKey(aipProtection.Id!))
                    {
                        TbAipProtection tb_protect = dbProtectionMap[aipProtection.Id!] as TbAipProtection;
                        if (tb_protect != null)
                        {
                            // Only templates that IsChanged flags are queued. Their name and
                            // description are overwritten from the SDK.
                            if (CompareHelp.IsChanged(tb_protect, aipProtection))
                            {
                                _log.LogInformation("변경된 보호 데이터: {0}", aipProtection.Id);
                                tb_protect.ProtectionName = aipProtection.Name;
                                tb_protect.ProtectionDesc = aipProtection.Description;
                                changedProtectionList.Add(tb_protect);
                            }
                            else
                            {
                                _log.LogInformation("동일한 보호 데이터: {0}", aipProtection.Id);
                            }
                        }
                        else
                        {
                            _log.LogInformation("Not Found Policy In Map: {0}", aipProtection.Id);
                        }
                    }
                    else
                    {
                        _log.LogInformation("새로운 보호 데이터: {0}", aipProtection.Id);
                        TbAipProtection tb_protect = new TbAipProtection()
                        {
                            ProtectionGuid = aipProtection.Id,
                            ProtectionName = aipProtection.Name,
                            ProtectionDesc = aipProtection.Description,
                            CreatedAt = DateTime.Now,
                            DeletedAt = null,
                            UseYn = true,
                        };
                        newProtectionList.Add(tb_protect);
                    }
                }

                // The map is replaced before the UPDATE and INSERT loops run.
                GlobalService.aipProtectionMap = protectionMap;

                _log.LogInformation("AipFileApiService.DownloadAipFileProtections: UPDATE {0}, NEW {1}.", changedProtectionList.Count, newProtectionList.Count);

                int updateCount = 0;
                foreach (TbAipProtection tb_protect in changedProtectionList)
                {
                    FormattableString query =
                           $"UPDATE TB_AIP_PROTECTION SET " +
                           $"{nameof(TbAipProtection.ProtectionDesc)} = {tb_protect.ProtectionDesc}, " +
                           $"{nameof(TbAipProtection.ProtectionName)} = {tb_protect.ProtectionName} " +
                           $"WHERE {nameof(TbAipProtection.ProtectionId)} = {tb_protect.ProtectionId};";
                    // The affected-row total ends up beside the queued count in the final log
                    // line.
                    updateCount += _dbContext.ExecuteSql(query);
                }

                int insertCount = 0;
                foreach (TbAipProtection tb_protect in newProtectionList)
                {
                    FormattableString query =
                           $"INSERT INTO TB_AIP_PROTECTION({nameof(TbAipProtection.ProtectionGuid)}, {nameof(TbAipProtection.ProtectionName)}, {nameof(TbAipProtection.ProtectionDesc)}, {nameof(TbAipProtection.UseYn)}) " +
                           $"VALUES({tb_protect.ProtectionGuid}, {tb_protect.ProtectionName}, {tb_protect.ProtectionDesc}, 1);";
                    insertCount += _dbContext.ExecuteSql(query);
                }
                _log.LogInformation("AipFileApiService.DownloadAipFileProtections: ..END. UPDATE {0}/{1}, NEW {2}/{3}.", changedProtectionList.Count, updateCount, newProtectionList.Count, insertCount);
            }
            finally
            {
            }
        }

        /// <summary>
        /// DB 의 AIP 정보를 갱신하는 함수
        /// </summary>
        public void DownloadAipFileInformations()
        {
            // The three syncs run in sequence and none of them catches. An exception in the label
            // sync skips policies and protections, and one in the policy sync skips protections.
            DownloadAipFileLabels();
            DownloadAipFilePolicies();
            DownloadAipFileProtections();
        }

        /// <summary>
        /// Keeps at most the first four characters of a key. For example, null or "abcd" gives
        /// "****", and "abcdef" gives "abcd****".
        /// </summary>
        private static string MaskKey(string? key)
        {
            if (string.IsNullOrEmpty(key) || key.Length <= 4)
            {
                return "****";
            }
            return key.Substring(0, 4) + "****";
        }

        public void LoadLinkedApiKeys()
        {
            Hashtable apiKeyMap = new Hashtable();
            // Joins each API key to its server and that server's system, keeping a row only when
            // all three have UseYn = 1. ExpiredAt is selected, but this method applies no
            // condition to it.
            string sql = "SELECT A.Id AS ApiKeyId, \r\n" +
                            "                                  A.ApiKey, \r\n" +
                            "                                  A.policyLookupYn,\r\n" +
                            "                                  A.fileInfoLookupYn,\r\n" +
                            "                                  A.applyLabelYn,\r\n" +
                            "                                  A.releaseLabelYn,\r\n" +
                            "                                  A.encryptionFileYn,\r\n" +
                            "                                  A.decryptionFileYn,\r\n" +
                            "                                  A.ExpiredAt, \r\n" +
                            "                                  B.ServerId, B.ServerIpAddr, B.ServerDesc, \r\n" +
                            "                                  C.SystemId, C.SystemName  \r\n" +
                            "                             FROM TB_LINKED_API_KEY A  \r\n" +
                            "                            INNER JOIN TB_LINKED_SERVER B  \r\n" +
                            "                               ON A.ServerId = B.ServerId \r\n" +
                            "                              AND A.UseYn = 1  \r\n" +
                            "                              AND B.UseYn = 1\r\n" +
                            "                            INNER JOIN TB_LINKED_SYSTEM C\r\n" +
                            "                               ON B.SystemId  = C.SystemId \r\n" +
                            "                              AND C.UseYn = 1;";

            // FormattableStringFactory.Create with no arguments passes the SQL text unchanged,
            // with no parameters.
            List<LinkedApiKey>? linkedApiKeyList = _dbContext.SqlQuery<LinkedApiKey>(FormattableStringFactory.Create(sql)).ToList();

            if ( null != linkedApiKeyList)
            {
                foreach ( var linkedApiKey in linkedApiKeyList )
                {
                    // Hashtable's indexer returns null for an absent key, which marks the first
                    // row seen for this ApiKey.
                    LinkedApiKey repApiKey = apiKeyMap[linkedApiKey.ApiKey]! as LinkedApiKey;
                    if (null == repApiKey) 
                    {
                        // The first row for a key becomes its representative. It owns a serverMap
                        // keyed by ServerIpAddr that holds the row itself as the first entry.
                        linkedApiKey.serverMap = new Hashtable();
                        linkedApiKey.serverMap.Add(linkedApiKey.ServerIpAddr, linkedApiKey);

                        apiKeyMap.Add(linkedApiKey.ApiKey, linkedApiKey);
                        continue;
                    }

                    // Later rows for the same key add their server IP, and a repeated key-and-IP
                    // pair keeps the first row. For example, rows (K, ip a), (K, ip b), (K, ip a)
                    // give one entry K whose serverMap holds ip a and ip b.
                    LinkedApiKey subApiKey = repApiKey.serverMap[linkedApiKey.ServerIpAddr]! as LinkedApiKey;
                    if (null == subApiKey) 
                    {
                        repApiKey.serverMap.Add(linkedApiKey.ServerIpAddr, linkedApiKey);
                    }
                }
            }

            // The previous map is replaced as a whole, not merged. An empty query result publishes
            // an empty map.
            GlobalService.apiKeyMap = apiKeyMap;

            // The log loop walks the published map, and MaskKey limits each logged key to its
            // first four characters.
            foreach (String key in GlobalService.apiKeyMap.Keys) 
            {
                LinkedApiKey repApiKey = GlobalService.apiKeyMap[key]! as LinkedApiKey;
                if ( null != repApiKey) 
                {
                    _log.LogInformation("       API KEY: {0}", MaskKey(repApiKey.ApiKey));

                    foreach (String serverKey in repApiKey.serverMap.Keys) 
                    {
                        LinkedApiKey subApiKey = repApiKey.serverMap[serverKey]! as LinkedApiKey;
                        if (null != subApiKey) 
                        {
                            _log.LogInformation("API KEY SERVER: {0}, {1}", MaskKey(subApiKey.ApiKey), subApiKey.ServerIpAddr);
                        }
                    }
                }
            }
        }

        public void LoadLinkedDecryptKeys()
        {
            Hashtable decryptMap = new Hashtable();
            // Same join as LoadLinkedApiKeys but on TB_LINKED_DECRYPT_KEY. The string has no
            // holes, so the $ prefix adds nothing to the SQL.
            string sql = $"SELECT A.Id AS DecryptKeyId, A.DecryptKey, A.ExpiredAt, \r\n" +
                            $"                                  B.ServerId, B.ServerIpAddr, B.ServerDesc, \r\n" +
                            $"                                  C.SystemId, C.SystemName  \r\n" +
                            $"                             FROM TB_LINKED_DECRYPT_KEY A  \r\n" +
                            $"                            INNER JOIN TB_LINKED_SERVER B  \r\n" +
                            $"                               ON A.ServerId = B.ServerId \r\n" +
                            $"                              AND A.UseYn = 1  \r\n" +
                            $"                              AND B.UseYn = 1\r\n" +
                            $"                            INNER JOIN TB_LINKED_SYSTEM C\r\n" +
                            $"                               ON B.SystemId  = C.SystemId \r\n" +
                            $"                              AND C.UseYn = 1;";

            List<LinkedDecryptKey>? linkedDecryptList = _dbContext.SqlQuery<LinkedDecryptKey>(FormattableStringFactory.Create(sql)).ToList();

            if (null != linkedDecryptList)
            {
                foreach (var linkedDecrypt in linkedDecryptList)
                {
                    // A null lookup marks the first row for this DecryptKey value, which becomes
                    // the representative.
                    LinkedDecryptKey repDecryptKey = decryptMap[linkedDecrypt.DecryptKey]! as LinkedDecryptKey;
                    if (null == repDecryptKey)
                    {
                        linkedDecrypt.serverMap = new Hashtable();
                        linkedDecrypt.serverMap.Add(linkedDecrypt.ServerIpAddr, linkedDecrypt);

                        decryptMap.Add(linkedDecrypt.DecryptKey, linkedDecrypt);
                        continue;
                    }

                    // Later rows with a new server IP are added under the representative, and a
                    // repeated IP keeps the first row.
                    LinkedDecryptKey subDecryptKey = repDecryptKey.serverMap[linkedDecrypt.ServerIpAddr]! as LinkedDecryptKey;
                    if (null == subDecryptKey)
                    {
                        repDecryptKey.serverMap.Add(linkedDecrypt.ServerIpAddr, linkedDecrypt);
                    }
                }
            }

            // Replaces GlobalService.decryptKeyMap entirely with the grouped result.
            GlobalService.decryptKeyMap = decryptMap;

            foreach (String key in GlobalService.decryptKeyMap.Keys)
            {
                LinkedDecryptKey repDecryptKey = GlobalService.decryptKeyMap[key] as LinkedDecryptKey;
                if (null != repDecryptKey)
                {
                    // Only the masked form of each decrypt key is logged, along with each server
                    // IP under it.
                    _log.LogInformation("       DESCRYPT KEY: {0}", MaskKey(repDecryptKey.DecryptKey));

                    foreach (String serverKey in repDecryptKey.serverMap.Keys)
                    {
                        LinkedDecryptKey subDecryptKey = repDecryptKey.serverMap[serverKey] as LinkedDecryptKey;
                        if (null != subDecryptKey)
                        {
                            _log.LogInformation("DESCRYPT KEY SERVER: {0}, {1}", MaskKey(subDecryptKey.DecryptKey), subDecryptKey.ServerIpAddr);
                        }
                    }
                }
            }
        }
    }
}
