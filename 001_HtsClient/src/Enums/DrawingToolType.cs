namespace HtsClient.Enums
{
    /// <summary>
    /// 차트 그리기 도구. None이면 그리기 모드가 아니다.
    /// </summary>
    public enum DrawingToolType
    {
        None
    }
}
