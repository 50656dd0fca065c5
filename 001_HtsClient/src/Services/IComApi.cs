/*
 * Declares, internally, the COM calls the client needs: initialising and logging in, reading
 * accounts and stock-code tables, filling request fields and sending requests, reading result
 * fields and row counts, registering auto feeds, configuring, and shutting down. RealComApi
 * implements it, so other code can depend on this interface.
 */
namespace HtsClient.Services;

/// <summary>
/// 유안타 COM API 호출 계약. RealComApi 가 YuantaCOMLib.IYuantaAPI 로 그대로 전달한다.
/// </summary>
internal interface IComApi
{
    int YOA_Initial(string bstrURL, string bstrPath);
    int YOA_Login(string bstrUserID, string bstrUserPW, string bstrCertPW);
    /// <summary>
    /// Takes an int code and returns its message text.
    /// </summary>
    string YOA_GetErrorMessage(int nErrCode);
    int YOA_GetAccountCount();
    string YOA_GetAccount(int nIndex);
    string YOA_GetAccountInfo(int nInfoType, string bstrAccount);
    int YOA_GetCodeCount(int nMarketType);
    string YOA_GetCodeInfoByIndex(int nMarketType, int nInfoType, int nIndex);
    int YOA_SetTRInfo(string bstrTRID, string bstrBlockName);
    int YOA_SetFieldString(string bstrFieldName, string bstrValue, int nOccursIndex);
    int YOA_Request(string bstrDSOID, bool bReleaseData, int nNextReqID);
    /// <summary>
    /// Result fields come in string, double and long forms, each addressed by field name and occurs
    /// index.
    /// </summary>
    string YOA_GetFieldString(string bstrFieldName, int nOccursIndex);
    double YOA_GetFieldDouble(string bstrFieldName, int nOccursIndex);
    long YOA_GetFieldLong(string bstrFieldName, int nOccursIndex);
    int YOA_GetRowCount(string bstrTRID, string bstrBlockName);
    int YOA_RegistAuto(string bstrAutoID);
    int YOA_UnRegistAuto(string bstrAutoID);
    void YOA_SetConfig(int nKey, int nValue);
    void YOA_UnInitial();
    void YOA_ReStart();
}
