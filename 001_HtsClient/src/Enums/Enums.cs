namespace HtsClient.Enums
{
    // 전략 관련 열거형(StrategyKind, StrategyBidAsk, StrategyStep, StrategyStatus, StrategyMethod, MarketType,
    // SplitType, SplitStatus, EventType)은 RenlaTix.Shared.Enums에 있고 전역 using으로 쓴다.

    /// <summary>화면(페이지). 이름은 NavigateCommand 파라미터 문자열과 같아야 한다.</summary>
    public enum AppPage
    {
        Consent,
        Login,
        Loading,
        Main,
        MainUSA,
        StrategyAdmin
    }

    /// <summary>국내 주문 경로</summary>
    public enum MarketRoute
    {
        KRX,
        NXT,
        SOR
    }

    /// <summary>잔고 종목의 매수 구분</summary>
    public enum StockBuyType
    {
        None,
        SystemStrategy,
        COW
    }

    /// <summary>주문 탭 종류</summary>
    public enum OrderType
    {
        Buy,
        Sell,
        Revise
    }

    /// <summary>분할 슬롯 가격 구분 (이름으로 저장된다)</summary>
    public enum SplitValueType
    {
        Price,
        Market,
        Percent
    }

    /// <summary>주문 분할 항목 상태 (기본값: 대기)</summary>
    public enum OrderStatus
    {
        Waiting,
        Watching,
        Reached,
        Completed
    }
}
