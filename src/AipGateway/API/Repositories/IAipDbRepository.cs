using AipGateway.API.Application.Configurations;
using AipGateway.API.Domain.Entities;

namespace AipGateway.API.Repositories
{
    /// <summary>
    /// API Database Handler 인터페이스 파일
    /// </summary>
    public interface IAipDbRepository
    {
        #region AIP 설정 정보 읽기 처리
        /// <summary>
        /// Database에서 AIP에 관한 설정정보를 호출한다.
        /// </summary>
        Task<AipSettings> LoadAipConfig();
        #endregion

        #region Linked 정보 읽기 처리
        /// <summary>
        /// Linked API 호출에 사용할 API Key를 호출한다.
        /// </summary>
        Task<List<LinkedApiKey>> LoadLinkedApiKeys();

        /// <summary>
        /// Linked 에 사용할 Decryption Key 정보를 가져온다.
        /// </summary>
        Task<List<LinkedDecryptKey>> LoadLinkedDecryptKeys();
        #endregion

        #region AIP Label 정보 읽기/쓰기 처리
        /// <summary>
        /// Database에 저장된 Aip Label 정보를 가져온다.
        /// </summary>
        Task<List<TbAipLabel>> LoadAipLabels();

        /// <summary>
        /// aip.AipLabel에 Label 정보를 수정한다.
        /// </summary>
        Task<int> UpdateAipLabels(List<TbAipLabel> updLabels);

        /// <summary>
        /// aip.AipLabel에 Label 정보를 추가한다.
        /// </summary>
        Task<int> InsertAipLabels(List<TbAipLabel> newLabels);
        #endregion

        #region AIP Policy 정보 읽기 처리
        /// <summary>
        /// Database에 저장된 Aip Policy 정보를 가져온다.
        /// </summary>
        Task<List<TbAipPolicy>> LoadAipPolicies();

        /// <summary>
        /// aip.AipPolicy에 Policy 정보를 수정한다.
        /// </summary>
        Task<int> UpdateAipPolicies(List<TbAipPolicy> updPolicies);

        /// <summary>
        /// aip.AipPolicy에 Policy 정보를 추가한다.
        /// </summary>
        Task<int> InsertAipPolicies(List<TbAipPolicy> newPolicies);
        #endregion

        #region AIP Template 정보 읽기 처리
        /// <summary>
        /// Database에 저장된 Aip Template 정보를 가져온다.
        /// </summary>
        Task<List<TbAipProtection>> LoadAipTemplates();

        /// <summary>
        /// aip.AipProtection에 Template 정보를 수정한다.
        /// </summary>
        Task<int> UpdateAipTemplates(List<TbAipProtection> updTemplates);

        /// <summary>
        /// aip.AipProtection에 Template 정보를 추가한다.
        /// </summary>
        Task<int> InsertAipTemplates(List<TbAipProtection> newTemplates);
        #endregion
    }
}
