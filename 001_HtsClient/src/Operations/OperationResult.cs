/*
 * Carries each operation's outcome as a success flag and message that are fixed at construction,
 * with Ok and Fail shortcuts. The generic subclass adds an optional Value that defaults to
 * default(T); for example, CreateSelfStrategy uses it to return the new strategy id.
 */
namespace HtsClient.Operations
{
    /// <summary>
    /// Operations 호출 결과: 성공 여부와 메시지.
    /// </summary>
    public class OperationResult
    {
        public bool Success { get; }
        public string Message { get; }

        public OperationResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }

        public static OperationResult Ok(string message) => new(true, message);
        public static OperationResult Fail(string message) => new(false, message);
    }

    /// <summary>
    /// 값을 함께 돌려주는 결과.
    /// </summary>
    public class OperationResult<T> : OperationResult
    {
        public T? Value { get; }

        public OperationResult(bool success, string message, T? value = default) : base(success, message)
        {
            Value = value;
        }
    }
}
