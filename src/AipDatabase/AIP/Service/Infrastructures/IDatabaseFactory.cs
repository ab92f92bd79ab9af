using System.Data;

namespace AipDatabase.AIP.Service.Infrastructures
{
    /// <summary>
    /// DatabaseFactory 클래스에서 사용할 인터페이스 파일
    /// </summary>
    public interface IDatabaseFactory
    {
        /// <summary>
        /// Database접속 Connection 정보를 반환한다.
        /// </summary>
        public IDbConnection GetDbConnection();
    }
}
