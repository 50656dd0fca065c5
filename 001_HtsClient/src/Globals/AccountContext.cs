/*
 * Holds the app-wide account state as static collections plus one balance object that other code
 * fills and binds to. The getters are read-only, so the instances are never replaced; only their
 * contents change.
 */
using System.Collections.ObjectModel;
using HtsClient.Models;
using HtsClient.Models.Account;

namespace HtsClient.Globals
{
    /// <summary>증권 계좌, 잔고, 미체결/체결 목록</summary>
    public static class AccountContext
    {
        public static ObservableCollection<AccountInfo> Accounts { get; } = new();
        public static MyAccountBalance MyAccountBalance { get; } = new();
        public static ObservableCollection<NoChegyolBalance> NoChegyolBalance { get; } = new();
        public static ObservableCollection<ChegyolBalance> ChegyolBalance { get; } = new();
    }
}
