using AipGateway.API.Application.Configurations;

namespace AipGateway.AIP.Service.Services.Interfaces
{
    /// <summary>
    /// AIP 제어 파일 서비스 인터페이스 클래스
    /// </summary>
    public interface IAipFileService
    {
        /// <summary>
        /// AipFileManager 인스턴스
        /// </summary>
        AipFileManager aipFileManager {  get; }

        /// <summary>
        /// AIP의 설정정보
        /// </summary>
        AipSettings aipSetting {  get; }

        /// <summary>
        /// 출력될 파일명 생성
        /// </summary>
        /// <param name="dispFileName">원본파일명</param>
        /// <param name="outputFileName">실제 변환된 파일명</param>
        string GetDispFileName(string dispFileName, string outputFileName);

        /// <summary>
        /// 요청 포맷으로 변경
        /// </summary>
        string GetRequestFileName(string realFileName);

        /// <summary>
        /// 실제 파일명 가져오기
        /// </summary>
        string GetActualFileName(string fileName);

        /// <summary>
        /// 지원되는 포맷으로 파일명 변환
        /// </summary>
        string GetSupportedFileType(string fileName);

        /// <summary>
        /// AIP 설정 가져오기
        /// </summary>
        AipSettings GetAipSettings();

        /// <summary>
        /// AIP 파일 정보를 내려 받는다.
        /// </summary>
        int DownloadAipFileInformations();
    }
}
