namespace HtsClient.Helpers
{
    /// <summary>한글 초성 검색</summary>
    public static class KoreanHelper
    {
        private const string Choseong = "ㄱㄲㄴㄷㄸㄹㅁㅂㅃㅅㅆㅇㅈㅉㅊㅋㅌㅍㅎ";

        /// <summary>글자가 모두 한글 자음(ㄱ~ㅎ)이면 true</summary>
        public static bool IsChoseongOnly(string text) =>
            !string.IsNullOrEmpty(text) && text.All(c => c >= 'ㄱ' && c <= 'ㅎ');

        /// <summary>한글 음절은 초성으로 바꾸고 다른 글자는 그대로 둔다.</summary>
        public static string ExtractChoseong(string text) =>
            new(text.Select(c => c >= '가' && c <= '힣' ? Choseong[(c - '가') / 588] : c).ToArray());
    }
}
