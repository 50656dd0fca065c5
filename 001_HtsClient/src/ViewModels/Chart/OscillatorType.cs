namespace HtsClient.ViewModels.Chart;

/// <summary>
/// 보조지표(오실레이터) 종류. 이름이 곧 패널 제목이며, XAML CommandParameter 문자열로도 쓰인다.
/// </summary>
public enum OscillatorType
{
    RSI,
    MACD,
    Stochastic,
    CCI,
    Momentum,
    WilliamsR,
    ROC,
    MFI,
    ADX,
    OBV
}
