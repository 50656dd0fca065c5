/*
 * Implements IComApi by forwarding each call, with its arguments unchanged, to the wrapped
 * IYuantaAPI COM object and returning that object's result as is. Code that holds only the IComApi
 * interface reaches the COM library through this class without referring to the COM type itself.
 */
using YuantaCOMLib;

namespace HtsClient.Services;

internal class RealComApi : IComApi
{
    /// <summary>
    /// The single COM object that every member delegates to; it is assigned once in the constructor
    /// and never replaced.
    /// </summary>
    private readonly IYuantaAPI _com;
    public RealComApi(IYuantaAPI com) => _com = com;
    public int YOA_Initial(string bstrURL, string bstrPath) => _com.YOA_Initial(bstrURL, bstrPath);
    public int YOA_Login(string bstrUserID, string bstrUserPW, string bstrCertPW) => _com.YOA_Login(bstrUserID, bstrUserPW, bstrCertPW);
    public string YOA_GetErrorMessage(int nErrCode) => _com.YOA_GetErrorMessage(nErrCode);
    public int YOA_GetAccountCount() => _com.YOA_GetAccountCount();
    public string YOA_GetAccount(int nIndex) => _com.YOA_GetAccount(nIndex);
    public string YOA_GetAccountInfo(int nInfoType, string bstrAccount) => _com.YOA_GetAccountInfo(nInfoType, bstrAccount);
    public int YOA_GetCodeCount(int nMarketType) => _com.YOA_GetCodeCount(nMarketType);
    public string YOA_GetCodeInfoByIndex(int nMarketType, int nInfoType, int nIndex) => _com.YOA_GetCodeInfoByIndex(nMarketType, nInfoType, nIndex);
    /// <summary>
    /// Return codes from these calls are passed straight back; this class neither checks nor
    /// translates them.
    /// </summary>
    public int YOA_SetTRInfo(string bstrTRID, string bstrBlockName) => _com.YOA_SetTRInfo(bstrTRID, bstrBlockName);
    public int YOA_SetFieldString(string bstrFieldName, string bstrValue, int nOccursIndex) => _com.YOA_SetFieldString(bstrFieldName, bstrValue, nOccursIndex);
    public int YOA_Request(string bstrDSOID, bool bReleaseData, int nNextReqID) => _com.YOA_Request(bstrDSOID, bReleaseData, nNextReqID);
    public string YOA_GetFieldString(string bstrFieldName, int nOccursIndex) => _com.YOA_GetFieldString(bstrFieldName, nOccursIndex);
    public double YOA_GetFieldDouble(string bstrFieldName, int nOccursIndex) => _com.YOA_GetFieldDouble(bstrFieldName, nOccursIndex);
    public long YOA_GetFieldLong(string bstrFieldName, int nOccursIndex) => _com.YOA_GetFieldLong(bstrFieldName, nOccursIndex);
    public int YOA_GetRowCount(string bstrTRID, string bstrBlockName) => _com.YOA_GetRowCount(bstrTRID, bstrBlockName);
    public int YOA_RegistAuto(string bstrAutoID) => _com.YOA_RegistAuto(bstrAutoID);
    public int YOA_UnRegistAuto(string bstrAutoID) => _com.YOA_UnRegistAuto(bstrAutoID);
    /// <summary>
    /// The void members give the caller no status value, because the COM calls they wrap return
    /// none.
    /// </summary>
    public void YOA_SetConfig(int nKey, int nValue) => _com.YOA_SetConfig(nKey, nValue);
    public void YOA_UnInitial() => _com.YOA_UnInitial();
    public void YOA_ReStart() => _com.YOA_ReStart();
}
