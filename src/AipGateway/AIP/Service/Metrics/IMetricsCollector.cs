namespace AipGateway.AIP.Service.Metrics
{
    /// <summary>
    /// 메트릭 정보 수집기 인터페이스
    /// </summary>
    public interface IMetricsCollector
    {
        /// <summary>
        /// 메트릭 정보 수집
        /// </summary>
        void Increment(string metricName);

        /// <summary>
        ///  메트릭별 합계를 가져온다.
        /// </summary>
        /// <param name="metricName">메트릭 이름</param>
        Int64 GetValue(string metricName);
    }
}
