using System.Data;
using AipDatabase.AIP.Service.Infrastructures;
using AipGateway.API.Application.Configurations;
using AipGateway.API.Domain.Entities;
using Dapper;

namespace AipGateway.API.Repositories
{
    /// <summary>
    /// IAipDbRepository on Dapper, over the connections of IDatabaseFactory.
    /// </summary>
    public class AipDbRepository : IAipDbRepository
    {
        private readonly IDatabaseFactory _databaseFactory;

        /// <summary>
        /// Server id of this instance: LoadAipConfig applies its rows over the shared rows with
        /// AipServerId 0. A missing or non-numeric "Id" falls back to server 1.
        /// </summary>
        private readonly int _serverId;

        /// <summary>
        /// Id comes from configuration, for example the Id environment variable that the service
        /// tests set.
        /// </summary>
        public AipDbRepository(IDatabaseFactory databaseFactory, IConfiguration configuration)
        {
            _databaseFactory = databaseFactory;
            if (!int.TryParse(configuration["Id"], out _serverId))
            {
                _serverId = 1;
            }
        }

        /// <summary>
        /// One connection per call, disposed on return; ToList materializes the rows before the
        /// connection closes.
        /// </summary>
        private async Task<List<T>> QueryAsync<T>(string sql, object? param = null)
        {
            using IDbConnection conn = _databaseFactory.GetDbConnection();
            return (await conn.QueryAsync<T>(sql, param)).ToList();
        }

        /// <summary>
        /// Runs the statement once for each row given and returns the rows affected in all.
        /// </summary>
        private async Task<int> ExecuteAsync<T>(string sql, List<T> rows)
        {
            using IDbConnection conn = _databaseFactory.GetDbConnection();
            // Dapper runs the statement once per element, so an empty list runs nothing and
            // returns 0.
            return await conn.ExecuteAsync(sql, rows);
        }

        /// <summary>
        /// Settings from TB_AIP_CONFIG. With server 901 holding Bindings 7 and MipData /srv/mip,
        /// Bindings is 7 and MipData is /srv/mip, while Port keeps the shared value.
        /// </summary>
        public async Task<AipSettings> LoadAipConfig()
        {
            AipSettings aipSettings = new AipSettings();
            // The shared rows first and this server's rows last, so that a server's own value wins.
            foreach (int serverId in new[] { 0, _serverId })
            {
                // Dapper fills a value tuple by column position, so the SELECT must keep ConfigKey
                // before ConfigValue.
                var rows = await QueryAsync<(string ConfigKey, string ConfigValue)>(
                    "SELECT ConfigKey, ConfigValue FROM TB_AIP_CONFIG WHERE AipServerId = @serverId ORDER BY Id",
                    new { serverId });
                foreach (var row in rows)
                {
                    aipSettings.SetValue(row.ConfigKey, row.ConfigValue);
                }
            }
            return aipSettings;
        }

        /// <summary>
        /// Only keys whose key, server and system are all in use (UseYn = 1).
        /// </summary>
        public Task<List<LinkedApiKey>> LoadLinkedApiKeys()
        {
            // The UseYn tests sit in the ON clauses; with inner joins they filter exactly as a
            // WHERE would.
            return QueryAsync<LinkedApiKey>(
                "SELECT A.Id AS ApiKeyId, A.ApiKey, A.policyLookupYn, A.fileInfoLookupYn, A.applyLabelYn, " +
                "A.releaseLabelYn, A.encryptionFileYn, A.decryptionFileYn, A.ExpiredAt, " +
                "B.ServerId, B.ServerIpAddr, B.ServerDesc, C.SystemId, C.SystemName " +
                "FROM TB_LINKED_API_KEY A " +
                "INNER JOIN TB_LINKED_SERVER B ON A.ServerId = B.ServerId AND A.UseYn = 1 AND B.UseYn = 1 " +
                "INNER JOIN TB_LINKED_SYSTEM C ON B.SystemId = C.SystemId AND C.UseYn = 1");
        }

        /// <summary>
        /// The same UseYn filters as LoadLinkedApiKeys, on TB_LINKED_DECRYPT_KEY.
        /// </summary>
        public Task<List<LinkedDecryptKey>> LoadLinkedDecryptKeys()
        {
            return QueryAsync<LinkedDecryptKey>(
                "SELECT A.Id AS DecryptKeyId, A.DecryptKey, A.ExpiredAt, " +
                "B.ServerId, B.ServerIpAddr, B.ServerDesc, C.SystemId, C.SystemName " +
                "FROM TB_LINKED_DECRYPT_KEY A " +
                "INNER JOIN TB_LINKED_SERVER B ON A.ServerId = B.ServerId AND A.UseYn = 1 AND B.UseYn = 1 " +
                "INNER JOIN TB_LINKED_SYSTEM C ON B.SystemId = C.SystemId AND C.UseYn = 1");
        }

        /// <summary>
        /// All rows, including deleted and unused ones.
        /// </summary>
        public Task<List<TbAipLabel>> LoadAipLabels()
        {
            return QueryAsync<TbAipLabel>(
                "SELECT LabelId, LabelGuid, LabelName, LabelDesc, CreatedAt, DeletedAt, UseYn FROM TB_AIP_LABEL");
        }

        /// <summary>
        /// Only name and description change; GUID, UseYn and DeletedAt stay, so the row keeps its
        /// LabelId.
        /// </summary>
        public Task<int> UpdateAipLabels(List<TbAipLabel> updLabels)
        {
            return ExecuteAsync(
                "UPDATE TB_AIP_LABEL SET LabelName = @LabelName, LabelDesc = @LabelDesc WHERE LabelId = @LabelId",
                updLabels);
        }

        /// <summary>
        /// LabelId and CreatedAt are left out of the insert; UseYn starts at 1.
        /// </summary>
        public Task<int> InsertAipLabels(List<TbAipLabel> newLabels)
        {
            return ExecuteAsync(
                "INSERT INTO TB_AIP_LABEL (LabelGuid, LabelName, LabelDesc, UseYn) VALUES (@LabelGuid, @LabelName, @LabelDesc, 1)",
                newLabels);
        }

        public Task<List<TbAipPolicy>> LoadAipPolicies()
        {
            return QueryAsync<TbAipPolicy>(
                "SELECT PolicyId, PolicyGuid, PolicyName, PolicyDesc, CreatedAt, DeletedAt, UseYn FROM TB_AIP_POLICY");
        }

        /// <summary>
        /// As with labels, only name and description change, and PolicyId stays the same.
        /// </summary>
        public Task<int> UpdateAipPolicies(List<TbAipPolicy> updPolicies)
        {
            return ExecuteAsync(
                "UPDATE TB_AIP_POLICY SET PolicyName = @PolicyName, PolicyDesc = @PolicyDesc WHERE PolicyId = @PolicyId",
                updPolicies);
        }

        public Task<int> InsertAipPolicies(List<TbAipPolicy> newPolicies)
        {
            return ExecuteAsync(
                "INSERT INTO TB_AIP_POLICY (PolicyGuid, PolicyName, PolicyDesc, UseYn) VALUES (@PolicyGuid, @PolicyName, @PolicyDesc, 1)",
                newPolicies);
        }

        public Task<List<TbAipProtection>> LoadAipTemplates()
        {
            return QueryAsync<TbAipProtection>(
                "SELECT ProtectionId, ProtectionGuid, ProtectionName, ProtectionDesc, CreatedAt, DeletedAt, UseYn FROM TB_AIP_PROTECTION");
        }

        public Task<int> UpdateAipTemplates(List<TbAipProtection> updTemplates)
        {
            return ExecuteAsync(
                "UPDATE TB_AIP_PROTECTION SET ProtectionName = @ProtectionName, ProtectionDesc = @ProtectionDesc WHERE ProtectionId = @ProtectionId",
                updTemplates);
        }

        /// <summary>
        /// ProtectionId and CreatedAt are left out of the insert; UseYn starts at 1.
        /// </summary>
        public Task<int> InsertAipTemplates(List<TbAipProtection> newTemplates)
        {
            return ExecuteAsync(
                "INSERT INTO TB_AIP_PROTECTION (ProtectionGuid, ProtectionName, ProtectionDesc, UseYn) VALUES (@ProtectionGuid, @ProtectionName, @ProtectionDesc, 1)",
                newTemplates);
        }
    }
}
