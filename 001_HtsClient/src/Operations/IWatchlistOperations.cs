namespace HtsClient.Operations
{
    /// <summary>
    /// 관심종목 operation 계약 (모바일 명령이 사용).
    /// </summary>
    public interface IWatchlistOperations
    {
        OperationResult Add(string stockCode);
        OperationResult Remove(string stockCode);
    }
}
