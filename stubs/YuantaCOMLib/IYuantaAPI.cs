// Stand-in for the broker's (Yuanta Securities) COM API, YuantaCOMLib: the interface the client calls
// through RealComApi, member for member. YuantaAPI implements it; see there for what each call does.
namespace YuantaCOMLib;

public interface IYuantaAPI
{
    int YOA_Initial(string bstrURL, string bstrPath);
    int YOA_Login(string bstrUserID, string bstrUserPW, string bstrCertPW);
    string YOA_GetErrorMessage(int nErrCode);
    int YOA_GetAccountCount();
    string YOA_GetAccount(int nIndex);
    string YOA_GetAccountInfo(int nInfoType, string bstrAccount);
    int YOA_GetCodeCount(int nMarketType);
    string YOA_GetCodeInfoByIndex(int nMarketType, int nInfoType, int nIndex);
    int YOA_SetTRInfo(string bstrTRID, string bstrBlockName);
    int YOA_SetFieldString(string bstrFieldName, string bstrValue, int nOccursIndex);
    int YOA_Request(string bstrDSOID, bool bReleaseData, int nNextReqID);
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
